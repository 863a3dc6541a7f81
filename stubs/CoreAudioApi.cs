// Stand-in for NAudio's WASAPI endpoints (Windows Core Audio): one stand-in render endpoint, also the default.
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow
    {
        Render,
        Capture,
        All
    }

    public enum Role
    {
        Console,
        Multimedia,
        Communications
    }

    [Flags]
    public enum DeviceState
    {
        Active = 1,
        Disabled = 2,
        NotPresent = 4,
        Unplugged = 8,
        All = 15
    }

    public enum AudioClientShareMode
    {
        Shared,
        Exclusive
    }

    public sealed class AudioClient
    {
        public WaveFormat MixFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    }

    public sealed class MMDevice : IDisposable
    {
        public string ID => "stand-in-endpoint";

        public string FriendlyName => "Stand-in speakers";

        public AudioClient AudioClient { get; } = new AudioClient();

        public override string ToString() => FriendlyName;

        public void Dispose()
        {
        }
    }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// Both methods ignore their arguments and return one new endpoint, unlike NAudio, which
        /// asks Windows for the endpoints matching the given flow, role or state.
        /// </summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new MMDevice();

        public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            yield return new MMDevice();
        }

        public void Dispose()
        {
        }
    }
}
