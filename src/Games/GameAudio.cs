using NAudio.CoreAudioApi;

namespace HubDesktop.Games;

/// <summary>
/// Looks up the game's sessions afresh on every call; nothing is cached between calls.
/// </summary>
static class GameAudio
{
    /// <summary>The game's per-application sessions on every active render device.</summary>
    static List<AudioSessionControl> Sessions(int pid)
    {
        var all = new List<AudioSessionControl>();
        using var en = new MMDeviceEnumerator();
        foreach (MMDevice dev in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // A device that fails to list its sessions is skipped, so the others are still
            // searched.
            try
            {
                AudioSessionManager sm = dev.AudioSessionManager;
                // Refreshed so sessions opened after the manager was created are included.
                sm.RefreshSessions(); SessionCollection sessions = sm.Sessions;
                for (int j = 0; j < sessions.Count; j++) if (sessions[j].GetProcessID == pid) all.Add(sessions[j]);
            }
            catch { }
        }
        return all;
    }
    /// <summary>The game's current volume and mute, or null when it has no session right now (not launched yet, already closed).</summary>
    public static (float volume, bool muted)? Get(int pid)
    {
        try
        {
            AudioSessionControl? first = Sessions(pid).FirstOrDefault();
            // Only the first session is read; other sessions may hold other values.
            return first is null ? null : (first.SimpleAudioVolume.Volume, first.SimpleAudioVolume.Mute);
        }
        catch (Exception e) { Log.Error("reading the game's volume", e); return null; }
    }
    /// <summary>Set the game's volume and/or mute on every session it has. False when there's no session yet.</summary>
    public static bool Set(int pid, float? volume = null, bool? muted = null)
    {
        try
        {
            List<AudioSessionControl> all = Sessions(pid);
            foreach (AudioSessionControl session in all)
            {
                if (volume is float v) session.SimpleAudioVolume.Volume = Math.Clamp(v, 0f, 1f);
                if (muted is bool m) session.SimpleAudioVolume.Mute = m;
            }
            // If a session throws partway, earlier sessions keep their new values and false is
            // returned.
            return all.Count > 0;
        }
        catch (Exception e) { Log.Error("setting the game's volume", e); return false; }
    }
}
