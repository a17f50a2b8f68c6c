namespace WelteTra.Agent.Tray;

/// <summary>Agent connection/safety state mapped to a tray color.</summary>
internal enum TrayState { Disconnected, Normal, Warning, Focus, Locked }
