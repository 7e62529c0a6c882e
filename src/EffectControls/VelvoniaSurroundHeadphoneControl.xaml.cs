/*
 * Drives one device's virtual-surround headphone settings and a speaker test panel of eight
 * checkboxes. The settings part mirrors the enable, mode and room-size properties between the
 * buttons and VelvoniaSdkService. The test part plays a per-speaker WAV file on a channel value,
 * either for one checked box or as a Play All run that steps through all eight boxes on a timer
 * sized from each file's length. _isPlaying, swapped with Interlocked, decides which stop path
 * (user uncheck, MainWindow playback-ended event, end of Play All) does the cleanup, and
 * _suppressClick mutes the speaker handler while code changes checkbox state.
 */
using NAudio.Wave;
using OpenTK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ElmeZa.UI.Driver;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace ElmeZa.UI.EffectControls
{
    /// <summary>
    /// VelvoniaSurroundHeadphoneControl.xaml 的互動邏輯
    /// </summary>
    public partial class VelvoniaSurroundHeadphoneControl : UserControl, IUsrCtrlProperty
    {
        private MainWindow MW => (MainWindow)Application.Current.MainWindow;
        public List<string> propertyNames { get; set; } = new List<string>();

        /// <summary>
        /// Indexed by a checkbox Tag, in step with TestSoundList: index i plays TestSoundList[i] on
        /// SpeakerChannelList[i], so tag 2 plays "2_C.wav" on channel value 4.
        /// </summary>
        private List<uint> SpeakerChannelList = new List<uint>
        {
            1, // 左
            2, // 右
            4, // 中
            8,
            0x10,
            0x20,
            0x200,
            0x400,
        };

        private List<string> TestSoundList = new List<string>
        {
            "0_L.wav", // 左
            "1_R.wav", // 右
            "2_C.wav", // 中
            "3_W.wav",
            "4_LB.wav",
            "5_RB.wav",
            "6_LS.wav",
            "7_RS.wav",
        };

        /// <summary>
        /// Sound files are looked up relative to the application's base directory.
        /// </summary>
        private readonly string TestSoundFolder = System.IO.Path.Combine(AppContext.BaseDirectory,
                                    "Resources\\Sound\\SurroundHeadphone\\"
                                    );

        // 播放停止以 IRVBInput的_audioUid作為依據
        // 而不是MainWindow內的 UsrCtrl_SurroundHeadphone

        private List<string> testCheckBoxNameList = new List<string>
        {
            "CheckBox_L",
            "CheckBox_C",
            "CheckBox_R",
            "CheckBox_RS",
            "CheckBox_RB",
            "CheckBox_LB",
            "CheckBox_LS",
            "CheckBox_W",
        };

        /// <summary>
        /// Cancels the pending Play All step; it is replaced for each step, and the stop paths
        /// cancel it so a pending timer does not advance the sequence.
        /// </summary>
        private System.Threading.CancellationTokenSource _timeoutCts;
        private int _isPlaying = 0; // 0=閒置，1=播放中（利用 Interlocked 原子操作）
        private bool _suppressClick;
        private List<int> _buttonTagCache;
        private bool isPlayAll;
        /// <summary>
        /// Position within testCheckBoxNameList reached by Play All, from 0 to 7.
        /// </summary>
        private int playAllCount;

        private readonly Guid _audioUid;
        private readonly VelvoniaSdkService _sdkService;

        private const string propertyName_SurroundHeadphone_Enable = "Enable_CONLAB_HPSPK_LFX";
        private const string propertyName_SurroundHeadphone_Mode = "CONLAB_HPSPK_MODE";
        private const string propertyName_SurroundHeadphone_Roomsize = "CONLAB_HPSPK_ROOMSIZE";

        public VelvoniaSurroundHeadphoneControl(Guid audioUid)
        {
            _audioUid = audioUid;
            _sdkService = DriverInstance.getInstance().VelvoniaSdkService;

            InitializeComponent();

            InitPropertyNames();
        }

        private void VelvoniaSurroundHeadphoneControl_Loaded(object sender, RoutedEventArgs e)
        {
            // _buttonTagCache[i] holds the Tag of testCheckBoxNameList[i], so Play All walks the
            // boxes in that name order (L, C, R, RS, ...) while each box's tag still picks its own
            // sound and channel. int.Parse throws if a Tag is not a number.
            _buttonTagCache = new List<int>();
            for(int i = 0; i < testCheckBoxNameList.Count; i++)
            {
                CheckBox cb = this.FindName(testCheckBoxNameList[i]) as CheckBox;
                _buttonTagCache.Add(int.Parse(cb.Tag.ToString()));
            }

            RefreshAllControls();

            // Single-box playback ends through StopTestSound when MainWindow reports that playback
            // ended; Unloaded removes this handler.
            MW.RegisterPlaybackEndedTriggered(StopTestSound);
        }

        private void VelvoniaSurroundHeadphoneControl_Unloaded(object sender, RoutedEventArgs e)
        {
            MW.UnregisterPlaybackEndedTriggered(StopTestSound);

            // Cancelling first keeps a pending Play All step from running after the control is
            // unloaded; audio is stopped whether or not a test was playing.
            _timeoutCts?.Cancel();
            _timeoutCts?.Dispose();
            _timeoutCts = null;

            _sdkService.StopAudio(_audioUid);
        }

        public void RefreshAllControls()
        {
            int result = 0;
            if (_sdkService.GetProperty(_audioUid, propertyName_SurroundHeadphone_Enable, out result))
            {
                Btn_Enable.IsChecked = result == 1;
            }

            int mode = 0;
            if (_sdkService.GetProperty(_audioUid, propertyName_SurroundHeadphone_Mode, out mode))
            {
                // Mode 0 is Music/Gaming and 1 is Movie; another value leaves the radio buttons as
                // they are.
                switch (mode)
                {
                    case 0:
                        RadioButton_MusicGamingMode.IsChecked = true;
                        break;
                    case 1:
                        RadioButton_MovieMode.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // 讀取失敗時（例如其他驅動），避免全部為空
                RadioButton_MusicGamingMode.IsChecked = true;
            }

            int roomsize = 0;
            if (_sdkService.GetProperty(_audioUid, propertyName_SurroundHeadphone_Roomsize, out roomsize))
            {
                // Room size 0 is Large, 1 Medium and 2 Small.
                switch (roomsize)
                {
                    case 0:
                        RadioButton_RoomSizeLarge.IsChecked = true;
                        break;
                    case 1:
                        RadioButton_RoomSizeMedium.IsChecked = true;
                        break;
                    case 2:
                        RadioButton_RoomSizeSmall.IsChecked = true;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                // 讀取失敗時（例如其他驅動），避免全部為空
                RadioButton_RoomSizeMedium.IsChecked = true;
            }
        }

        public void InitPropertyNames()
        {
            propertyNames.Add(propertyName_SurroundHeadphone_Enable);
            propertyNames.Add(propertyName_SurroundHeadphone_Mode);
            propertyNames.Add(propertyName_SurroundHeadphone_Roomsize);
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            int enable = Btn_Enable.IsChecked == true ? 1 : 0;
            _sdkService.SetProperty(_audioUid, propertyName_SurroundHeadphone_Enable, enable);
            // Besides the SDK property, the same on/off value is sent as a byte through the
            // driver's HID status path for this device.
            DriverInstance.getInstance().SetHIDStatusByAudioUid(_audioUid, propertyName_SurroundHeadphone_Enable, (byte)enable);
        }

        private void Btn_SurroundHeadphoneMode_Click(object sender, RoutedEventArgs e)
        {
            // The radio button's Tag holds the mode number written to the SDK, matching the values
            // RefreshAllControls maps back.
            int mode = int.Parse((sender as RadioButton).Tag.ToString());
            _sdkService.SetProperty(_audioUid, propertyName_SurroundHeadphone_Mode, mode);
        }

        private void Btn_SurroundHeadphoneRoomSize_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the mode handler, with the Tag holding the room-size number.
            int roomSize = int.Parse((sender as RadioButton).Tag.ToString());
            _sdkService.SetProperty(_audioUid, propertyName_SurroundHeadphone_Roomsize, roomSize);
        }

        private void CheckBox_Speaker_Click(object sender, RoutedEventArgs e)
        {
            // 取消時跳出避免被啟動
            if (_suppressClick)
                return;

            var cb = sender as CheckBox;

            if (cb.IsChecked == true)
            {
                // Every other box is disabled, so this one stays clickable and unchecking it is
                // how the user stops playback.
                DisableTestButton(cb.Name);

                int index = int.Parse(cb.Tag.ToString());

                string soundFile = System.IO.Path.Combine(this.TestSoundFolder, TestSoundList[index]);
                uint channel = SpeakerChannelList[index];

                // If the file is missing the box is unchecked again and the panel re-enabled, with
                // _isPlaying left unchanged.
                if (soundFile != string.Empty && File.Exists(soundFile))
                {
                    // Set before PlayAudio so that StopTestSound, raised when playback ends, finds
                    // 1 and runs its cleanup.
                    System.Threading.Interlocked.Exchange(ref _isPlaying, 1);
                    _sdkService.PlayAudio(_audioUid, soundFile, channel, false);
                }
                else
                {
                    EnableTestButton();
                    cb.IsChecked = false;
                }
            }
            else
            {
                // Unchecking any speaker box also ends a Play All run: the Play All box is reset
                // and isPlayAll cleared before UserStop, so StopTestSound no longer defers to the
                // Play All path.
                CheckBox_PlayAll.IsChecked = false;
                CheckBox_PlayAll.Style = (Style)TryFindResource("CheckBox_PlayAll_Style");
                isPlayAll = false;
                UserStop();
            }
        }

        private void CheckBox_PlayAll_Click(object sender, RoutedEventArgs e)
        {
            // Checking starts the run at position 0 and switches the box to the StopAll style for
            // as long as the run lasts.
            if (CheckBox_PlayAll.IsChecked.Value)
            {
                CheckBox_PlayAll.Style = (Style)TryFindResource("CheckBox_StopAll_Style");
                playAllCount = 0;
                isPlayAll = true;
                PlayAllAudio();
            }
            else
            {
                CheckBox_PlayAll.Style = (Style)TryFindResource("CheckBox_PlayAll_Style");
                isPlayAll = false;
                UserStop();
            }
        }

        // 使用者點掉勾勾，停止播放
        private void UserStop()
        {
            // Exchange returns the previous value, so only the first stop after a play goes on; a
            // later call finds 0 and returns, keeping StopAudio and the UI reset from running
            // twice.
            if (System.Threading.Interlocked.Exchange(ref _isPlaying, 0) == 0)
                return;

            _timeoutCts?.Cancel();
            _sdkService.StopAudio(_audioUid);
            EnableTestButton();
            UnCheckedTestButton();
        }

        // 事件註冊，在播放檔案結束時由 MainWindow 觸發，使每個Lock解除
        private void StopTestSound(object sender, System.EventArgs e)
        {
            // PlayAll 模式下由 PlaybackEnded 負責推進，避免 MainWindow 和 AdvancePlayAll
            // 兩條路徑競爭同一個 Interlocked 狀態導致漏播
            if (isPlayAll)
                return;

            // Unlike UserStop this path doesn't call StopAudio, since it runs when playback has
            // ended.
            if (System.Threading.Interlocked.Exchange(ref _isPlaying, 0) == 0)
                return;

            _timeoutCts?.Cancel();
            EnableTestButton();
            UnCheckedTestButton();
        }

        // 由播放逾時計時觸發
        // 依序播放所有測試聲道 8次
        private void AdvancePlayAll()
        {
            // Runs on a thread-pool thread from the timer. If a stop already cleared _isPlaying,
            // the sequence ends here. Between steps the flag stays set, so a stop still finds it.
            if (System.Threading.Volatile.Read(ref _isPlaying) == 0)
                return;

            // With playAllCount starting at 0, steps 0 through 7 each play one box; the timer
            // after the eighth file arrives here with 7 and ends the run, so eight files play in
            // total.
            if (playAllCount < 7)
            {
                playAllCount++;
                PlayAllAudio();
            }
            else // 最終結束
            {
                // Cleared on the thread-pool thread; the UI reset is posted to the dispatcher
                // because the controls belong to the UI thread.
                System.Threading.Interlocked.Exchange(ref _isPlaying, 0);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    CheckBox_PlayAll.IsChecked = false;
                    CheckBox_PlayAll.Style = (Style)TryFindResource("CheckBox_PlayAll_Style");
                    isPlayAll = false;
                    EnableTestButtonImmediate();
                    UnCheckedTestButtonImmediate();
                }));
            }
        }

        /// <summary>
        /// Plays the box at playAllCount and arms the timer for the next step. It runs on the UI
        /// thread for the first step and on a thread-pool thread for later ones, so control changes
        /// go through the dispatcher.
        /// </summary>
        private void PlayAllAudio()
        {
            // 播放全部檔案的實際行為
            if (isPlayAll)
            {
                // 播放檔案
                int counter = playAllCount;
                int prefixIndex = _buttonTagCache[counter];

                string soundFile = System.IO.Path.Combine(this.TestSoundFolder, TestSoundList[prefixIndex]);
                uint channel = SpeakerChannelList[prefixIndex];

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Re-enables everything, checks the current box with the speaker handler
                    // muted, then disables every other box, so the current box is the one the user
                    // can uncheck to stop the run.
                    EnableTestButtonImmediate();
                    _suppressClick = true;
                    CheckBox tmpCb = this.FindName(testCheckBoxNameList[counter]) as CheckBox;
                    tmpCb.IsChecked = true;
                    _suppressClick = false;
                    DisableTestButtonImmediate(testCheckBoxNameList[counter]);
                }));

                if (soundFile != string.Empty && File.Exists(soundFile))
                {
                    // 單次呼叫 PlayAudio，不再開啟鏈式循環
                    _timeoutCts?.Cancel();
                    _timeoutCts?.Dispose();
                    _timeoutCts = new System.Threading.CancellationTokenSource();
                    var localCts = _timeoutCts; // local var avoids race on _timeoutCts replacement
                    // 獲取音源時長，並加上 0.5秒 緩衝時間
                    int durationMs = GetWavDurationMs(soundFile) + 500;
                    // A cancelled delay skips AdvancePlayAll, so cancelling _timeoutCts is what
                    // breaks the chain; the continuation runs on the default thread-pool
                    // scheduler.
                    Task.Delay(durationMs, localCts.Token)
                        .ContinueWith(t => { if (!t.IsCanceled) AdvancePlayAll(); },
                            CancellationToken.None,
                            TaskContinuationOptions.None,
                            TaskScheduler.Default);
                    System.Threading.Interlocked.Exchange(ref _isPlaying, 1);
                    _sdkService.PlayAudio(_audioUid, soundFile, channel, false);
                }
            }
        }

        /// <summary>
        /// Estimates a WAV file's length from its data chunk size, returning 3000 ms when no data
        /// chunk is found or reading throws.
        /// </summary>
        private static int GetWavDurationMs(string path)
        {
            try
            {
                using (var fs = new System.IO.FileStream(path,
                    System.IO.FileMode.Open,
                    System.IO.FileAccess.Read,
                    System.IO.FileShare.Read))
                using (var br = new System.IO.BinaryReader(fs))
                {
                    // Skips the 12-byte RIFF header (tag, size, WAVE tag) and then walks chunk
                    // headers made of a 4-character id and a 32-bit size.
                    fs.Seek(12, SeekOrigin.Begin);
                    long dataSize = 0;
                    // The condition keeps at least 8 bytes for the next chunk header.
                    while (fs.Position <= fs.Length - 8)
                    {
                        string ck = new string(br.ReadChars(4));
                        int cs = br.ReadInt32();
                        if (ck == "fmt ")
                        {
                            // These four fields total 12 bytes and are discarded; the seek below
                            // skips the rest of the fmt chunk.
                            br.ReadInt16();
                            br.ReadInt16();
                            br.ReadInt32();
                            br.ReadInt32();
                            fs.Seek(cs - 12, SeekOrigin.Current);
                        }
                        else if (ck == "data")
                        {
                            dataSize = cs;
                            break;
                        }
                        else
                        {
                            fs.Seek(cs, SeekOrigin.Current);
                        }
                    }
                    if (dataSize <= 0)
                        return 3000;
                    // Uses a fixed 16000 bytes per second whatever the fmt chunk says: 32000 bytes
                    // gives 2000 ms.
                    return (int)(dataSize * 1000L / 16000);
                }
            }
            catch { return 3000; }
        }

        /// <summary>
        /// This and the other posting variants serve callers off the UI thread; the Immediate
        /// versions run the work directly and are called from code already on the dispatcher.
        /// </summary>
        private void EnableTestButton()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EnableTestButtonImmediate();
            }));
        }

        // 同步解除鎖定
        private void EnableTestButtonImmediate()
        {
            for (int i = 0; i < testCheckBoxNameList.Count; i++)
            {
                CheckBox cb = this.FindName(testCheckBoxNameList[i]) as CheckBox;
                cb.IsEnabled = true;
            }
        }

        private void DisableTestButton(string controlName)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DisableTestButtonImmediate(controlName);
            }));
        }

        private void DisableTestButtonImmediate(string controlName)
        {
            for (int i = 0; i < testCheckBoxNameList.Count; i++)
            {
                // The named box stays enabled; all the others are disabled.
                if (controlName != testCheckBoxNameList[i])
                {
                    CheckBox cb = this.FindName(testCheckBoxNameList[i]) as CheckBox;
                    cb.IsEnabled = false;
                }
            }
        }

        // 取消選取
        private void UnCheckedTestButton()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UnCheckedTestButtonImmediate();
            }));
        }

        private void UnCheckedTestButtonImmediate()
        {
            // The flag wraps the loop so that unchecking boxes here is ignored by
            // CheckBox_Speaker_Click.
            _suppressClick = true;
            for (int i = 0; i < testCheckBoxNameList.Count; i++)
            {
                CheckBox cb = this.FindName(testCheckBoxNameList[i]) as CheckBox;
                cb.IsChecked = false;
            }
            _suppressClick = false;
        }
    }
}
