namespace HubDesktop.Streaming;

/// <summary>One output device the audio source dropdown can capture from.</summary>
public record AudioDeviceOption(string Id, string DisplayName);
