/*
 * Plays silence to one chosen audio output device: the play method finds the active render
 * endpoint with a matching ID, then starts a shared-mode WASAPI stream fed from a buffer of zeros,
 * and Dispose stops and releases that stream.
 */
using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ElmeZa.UI.EffectControls.HeadTracking
{
    public class SilentAudioPlayer : IDisposable
    {
        private WasapiOut _waveOut;
        private BufferedWaveProvider _silentProvider;
        public void PlaySilentAudioToDevice(string endpointID)
        {
            MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
            MMDeviceCollection devices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active);
            MMDevice device = null;

            // IDs match case-insensitively; non-matching devices are disposed, but the match is
            // kept for the output stream.
            foreach (MMDevice mmd in devices)
            {
                if (mmd.ID.ToLower() == endpointID.ToLower())
                {
                    device = mmd;
                    break;
                }
                mmd.Dispose();
            }
            enumerator.Dispose();
            if (device == null)
            {
                Console.WriteLine($"Error: Failed to find the device.");
                return;
            }

            // AverageBytesPerSecond is 48000 × 2 bytes × 2 channels = 192000, so the buffer below
            // holds one second of silence.
            WaveFormat format = new WaveFormat(48000, 16, 2);
            _silentProvider = new BufferedWaveProvider(format);

            // Create a buffer with silence and add it to the provider
            byte[] silence = new byte[format.AverageBytesPerSecond];
            _silentProvider.AddSamples(silence, 0, silence.Length);

            // Shared mode leaves the device usable by other apps; true selects event-driven sync,
            // with 100 ms latency.
            _waveOut = new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            _waveOut.Init(_silentProvider);
            _waveOut.Play();
        }
        public void Dispose()
        {
            // The null-conditional calls let Dispose run before playback starts or run twice.
            _waveOut?.Stop();
            _waveOut?.Dispose();

            _waveOut = null;
        }
    }
}
