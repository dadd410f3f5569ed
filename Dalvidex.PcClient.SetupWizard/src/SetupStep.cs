namespace Dalvidex.PcClient.SetupWizard;

/// <summary>A numbered step of setup and its text.</summary>
public sealed record SetupStep(int Number, string Text);
