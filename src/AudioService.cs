/*
 * Tracks the machine's active playback and capture devices and plays a transition sound. The
 * constructor runs Init on a thread-pool task, which creates the CoreAudio controller and stores a
 * MediaInfo snapshot on the shared agent info service; until then the device queries return null.
 * UpdateAudioProperties pushes volume, mute and default-device changes to a real device, saves
 * chosen defaults to settings, and rebuilds the snapshot in its finally block. Play and Stop share
 * the _isPlaying flag: Play runs the sound on a background task that polls it, and Stop only
 * clears it.
 */
using AudioSwitcher.AudioApi;
using AudioSwitcher.AudioApi.CoreAudio;
using HTTPProtocol.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

using ILogger = Serilog.ILogger;

namespace Agent.Modules;

public class AudioService
{
    private CoreAudioController _controller;
    private readonly Settings.SettingsService _settingsService;
    private readonly AgentInfoService _agentInfoService;
    private readonly ILogger log = Serilog.Log.ForContext<AudioService>();
    /// <summary>
    /// Held for the whole playback task, so a second playback task waits here instead of playing
    /// over the first.
    /// </summary>
    private object _playLock = new object();
    /// <summary>
    /// Set by the playback task, cleared by Stop to ask for the fade-out, and reset in the task's
    /// finally block.
    /// </summary>
    private bool _isPlaying = false;
    private readonly object _updateLock = new object();
    public AudioService(Settings.SettingsService settingsService, AgentInfoService agentInfoService)
    {
        _settingsService = settingsService;
        _agentInfoService = agentInfoService;
        // Construction returns before the controller exists, so CurrentMediaInfo stays unset until
        // Init completes.
        Task.Run(Init);
    }

    public async void Init()
    {
        _controller = new CoreAudioController();
        SetDevices();
    }

    private void SetDevices()
    {
        // The async getters contain no await, so each .Result returns at once; Default entries
        // come from saved settings while Current entries are the system's live default devices.
        _agentInfoService.CurrentMediaInfo = new MediaInfo
        {
            CurrentPlaybackDevice = GetCurrentDevice(DeviceType.Playback).Result,
            DefaultPlaybackDevice = GetDefaultAudioDevice().Result,
            PlaybackDevices = GetDevices(DeviceType.Playback).Result,

            CurrentCaptureDevice = GetCurrentDevice(DeviceType.Capture).Result,
            DefaultCaptureDevice = GetDefaultCaptureDevice().Result,
            CaptureDevices = GetDevices(DeviceType.Capture).Result
        };
    }

    public void Stop()
    {
        if (!_isPlaying) return;
        _isPlaying = false;
    }

    public Task Play()
    {
        if (_isPlaying) return Task.CompletedTask;
        var task = Task.Run(() =>
        {
            // if already playing, exit.
            lock (_playLock)
            {
                if (_isPlaying) return;
            try
            {
                _isPlaying = true;
                string soundPath = Path.Combine("Resources", "Audio", "Talmetia_TransitionMusic.wav");


                using (var audioFile = new AudioFileReader(soundPath))
                using (var outputDevice = new WaveOutEvent())
                {
                    // The second argument starts the provider silent, so playback ramps up from
                    // zero over 3000 ms.
                    var fadeOut = new FadeInOutSampleProvider(audioFile, true);
                    fadeOut.BeginFadeIn(3000);
                    outputDevice.Init(fadeOut);
                    outputDevice.Play();
                    // Polls every 500 ms; if the file ends on its own, PlaybackState leaves
                    // Playing and the loop exits without a fade.
                    while (outputDevice.PlaybackState == PlaybackState.Playing)
                    {
                        // Example: a Stop call is seen within 500 ms, then playback continues 10
                        // s, fades for 5 s and stops, about 15 to 15.5 s after the call.
                        if (!_isPlaying)
                        {
                            //wait 10 sec, then fade out and stop

                            Task.Delay(10000).Wait();

                            fadeOut.BeginFadeOut(5000);
                            Task.Delay(5000).Wait();
                            outputDevice.Stop();
                            break;
                        }
                        Task.Delay(500).Wait();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            finally
            {
                _isPlaying = false;
            }
        }});
        return task;
    }



    #region Audio

    

    
    public async Task<List<AudioDeviceInfo>> GetDevices(DeviceType type)
    {
        // While Init has not created the controller, the null-conditional calls return null rather
        // than an empty list; only Active devices are listed.
        var devices = _controller?.GetDevices(type, DeviceState.Active);
        // Casting Volume to ushort drops the fraction, so 42.7 becomes 42.
        var list = devices?.Select(device => new AudioDeviceInfo
        {
            IsMuted = device.IsMuted,
            IsDefaultDevice = device.IsDefaultDevice,
            Volume = (ushort)device.Volume,
            FullName = device.FullName,
            Id = device.Id
        }).ToList();

        return list;
    }

    public async Task<AudioDeviceInfo> GetCurrentDevice(DeviceType type)
    {
        try
        {
            if (_controller is null) return null;
            var device = _controller.DefaultPlaybackDevice;
            if (type == DeviceType.Capture) device = _controller.DefaultCaptureDevice;

            if (device is null) return null;

            var result = new AudioDeviceInfo
            {
                IsMuted = device.IsMuted,
                IsDefaultDevice = device.IsDefaultDevice,
                Volume = (ushort)device.Volume,
                FullName = device.FullName,
                Id = device.Id
            };
            return result;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error getting default audio device");
            return null;
        }
    }

    public async Task<AudioDeviceInfo> GetDefaultAudioDevice()
    {
        // Returns the device last saved in settings by SetDevice, not a live query of the
        // controller.
        return _settingsService.Settings.Item().AudioDevice;
    }

    public async Task<AudioDeviceInfo> GetDefaultCaptureDevice()
    {
        return _settingsService.Settings.Item().CaptureDevice;
    }

    /// <summary>
    ///     volume is in % 0..100
    /// </summary>
    public bool UpdateAudioProperties(AudioDeviceInfo adi, bool isPlayback)
    {
        //// to prevent double request

        if (_agentInfoService.UpdatingAudio) return false;
        // UpdatingAudio on the shared service turns away a request that arrives while another is
        // in progress, returning false; the lock serializes callers that pass that check together.
        lock (_updateLock)
        {
            try
            {
                _agentInfoService.UpdatingAudio = true;

                // A null request still runs the finally block, so the flag is cleared and the
                // snapshot rebuilt.
                if (adi is null) return false;

                var muteResult = true;
                var defaultResult = true;

                var device = _controller.GetDevice(adi.Id);


                if (device is null) return false;

                // Compared on the integer part: a device at 42.7 and a request of 42 leaves the
                // volume untouched. adi.Volume is a percentage from 0 to 100.
                if ((ushort)device.Volume != adi.Volume) device.Volume = adi.Volume;

                if (device.IsMuted != adi.IsMuted) muteResult = device.MuteAsync(adi.IsMuted).Result;


                // Both branches make the same call; a device becomes default only when requested
                // and not already default, and a request to clear the default flag changes
                // nothing.
                if ((adi.IsDefaultDevice && !device.IsDefaultDevice) & isPlayback)
                    defaultResult = SetDevice(device, adi, isPlayback);
                else if (adi.IsDefaultDevice && !device.IsDefaultDevice && !isPlayback)
                    defaultResult = SetDevice(device, adi, isPlayback);

                // The non-short-circuit & combines the mute and default results; the volume write
                // does not affect the return value.
                return muteResult & defaultResult;
            }
            finally
            {
                _agentInfoService.UpdatingAudio = false;
                // Rebuilding from the controller replaces the snapshot edits SetDevice made with
                // the devices' state after the change.
                SetDevices();
            }
        }
    }

    /// <summary>
    /// Updates the snapshot, asks the system to make the device default, waits
    /// AudioDeviceChangeDelay milliseconds while _updateLock is still held, then saves the device
    /// as the preferred playback or capture device; the setting is saved even when SetAsDefault
    /// returns false.
    /// </summary>
    private bool SetDevice(CoreAudioDevice device, AudioDeviceInfo adi, bool isPlayback)
    {
        if (isPlayback)
        {
            _agentInfoService.CurrentMediaInfo.CurrentPlaybackDevice = adi;
            _agentInfoService.CurrentMediaInfo.PlaybackDevices.ForEach(d =>
                d.IsDefaultDevice = d.Id == adi.Id);
        }
        else
        {
            _agentInfoService.CurrentMediaInfo.CurrentCaptureDevice = adi;
            _agentInfoService.CurrentMediaInfo.CaptureDevices
                .ForEach(d => d.IsDefaultDevice = d.Id == adi.Id);
        }

        var settings = _settingsService.Settings.Item();
        var result = device.SetAsDefault();
        Task.Delay(settings.AudioDeviceChangeDelay).Wait();
        if (isPlayback) settings.AudioDevice = adi;
        else settings.CaptureDevice = adi;
        _settingsService.UpdateSettings(settings);
        return result;
    }

    #endregion



}
