using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TordaVan.Driver;
using TordaVan.Helpers;

namespace TordaVan.EffectControls.MagicVoice2
{
    /// <summary>
    /// MagicVoice2Control.xaml 的互動邏輯
    /// </summary>
    public partial class MagicVoice2Control : UserControl, IUsrCtrlProperty
    {
        private IMagicVoice magicVoice;
        /// <summary>
        /// Null while the traditional magic voice is used; the AI-only controls are then hidden.
        /// </summary>
        private AiMagicVoice aiMagicVoice;
        /// <summary>
        /// Set while the controls are filled from the driver, so their change events write nothing.
        /// </summary>
        private bool isRefreshing = false;
        private DispatcherTimer estimationTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private DispatcherTimer autoPitchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private DispatcherTimer changeTargetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };

        private static readonly string[] aiPropertyNames = { "AI_MagicVoice_Enable", "AI_MagicVoice_TargetIndex", "AI_MagicVoice_Pitch", "AI_NR_Enable", "AI_AEC_Enable" };
        private static readonly string[] tradPropertyNames = { "Enable_MAGICVOICE", "MagicVoice_Selection" };
        /// <summary>
        /// The traditional targets Monster, Cartoon, Man and Woman; list index i is target 0x80 | i.
        /// </summary>
        private static readonly string[] tradTargetKeys = { "Text_MagicVoice2_Monster", "Text_MagicVoice2_Cartoon", "Text_MagicVoice2_Man", "Text_MagicVoice2_Woman" };

        public List<string> propertyNames { get; set; } = new List<string>();

        /// <summary>
        /// Uses AiMagicVoice when it is available and TradMagicVoice otherwise; the AI's error, or
        /// else its failed checks, then tell why.
        /// </summary>
        public MagicVoice2Control(Guid audioEndpointUID) : this(CreateMagicVoice(audioEndpointUID, out AiMagicVoice ai))
        {
            if (aiMagicVoice == null)
            {
                if (ai.GetLastErrorCode() != 0)
                    ShowLastError(ai);
                else
                    ShowCheckResults(ai);
            }
        }

        internal MagicVoice2Control(IMagicVoice magicVoice)
        {
            InitializeComponent();
            this.magicVoice = magicVoice;
            aiMagicVoice = magicVoice as AiMagicVoice;
            propertyNames.AddRange((aiMagicVoice != null) ? aiPropertyNames : tradPropertyNames);
            estimationTimer.Tick += EstimationTimer_Tick;
            autoPitchTimer.Tick += AutoPitchTimer_Tick;
            changeTargetTimer.Tick += ChangeTargetTimer_Tick;
            ucWarningDialog.iniFile = new IniFileHelper(DriverInstance.getInstance().configManager.GetTempConfigPath("WarningDialog.ini"));

            if (aiMagicVoice != null)
            {
                Panel_Ai.Visibility = Visibility.Visible;
                foreach (string name in aiMagicVoice.GetTargetVoiceFriendlyNames())
                {
                    Cmb_Target.Items.Add(name);
                }
            }
            else
            {
                foreach (string key in tradTargetKeys)
                {
                    var item = new ComboBoxItem();
                    item.SetResourceReference(ContentProperty, key);
                    Cmb_Target.Items.Add(item);
                }
            }
        }

        internal static IMagicVoice CreateMagicVoice(Guid audioEndpointUID, out AiMagicVoice ai)
        {
            ai = new AiMagicVoice(audioEndpointUID);
            return ai.IsAvailable() ? (IMagicVoice)ai : new TradMagicVoice(audioEndpointUID);
        }

        /// <summary>
        /// With auto pitch on, the pitch follows the driver's estimate until it is finished.
        /// </summary>
        private void MagicVoice2Control_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshAllControls();
            if (aiMagicVoice != null && aiMagicVoice.GetAutoPitchEnable())
            {
                autoPitchTimer.Start();
            }
        }

        /// <summary>
        /// An estimation or auto pitch still running is stopped with the control.
        /// </summary>
        private void MagicVoice2Control_Unloaded(object sender, RoutedEventArgs e)
        {
            changeTargetTimer.Stop();
            if (estimationTimer.IsEnabled)
            {
                StopEstimation();
            }
            if (autoPitchTimer.IsEnabled)
            {
                autoPitchTimer.Stop();
                aiMagicVoice.SetDebugModePropertyDefaultSetting();
            }
        }

        public void RefreshAllControls()
        {
            isRefreshing = true;
            Btn_Enable.IsChecked = magicVoice.IsEnabled();
            MagicVoice2Target target = magicVoice.GetTarget();
            Cmb_Target.SelectedIndex = (target == MagicVoice2Target.None) ? -1 : ((int)target & 0x7F);
            if (aiMagicVoice != null)
            {
                // Speaker gender 0 is female and 1 male; an unset one (-1) selects nothing.
                Cmb_SpeakerGender.SelectedIndex = aiMagicVoice.GetSpeakerGender();
                SetPitchSlider(aiMagicVoice.GetPitch());
                Cmb_AiNrMode.SelectedIndex = aiMagicVoice.GetAiNrRecordingMode();
            }
            isRefreshing = false;
            ShowLastError(magicVoice);
        }

        public void UpdateUI()
        {
            Dispatcher.BeginInvoke(new Action(RefreshAllControls));
        }

        private void SetPitchSlider(double pitch)
        {
            Slider_Pitch.Value = pitch;
            Label_PitchValue.Content = pitch.ToString("0.0");
        }

        private void ShowLastError(IMagicVoice mv)
        {
            if (mv.GetLastErrorCode() != 0)
            {
                ShowWarning(mv.GetLastErrorString());
            }
        }

        /// <summary>
        /// Names the checks of the AI voice that did not pass (a check passes with 1).
        /// </summary>
        private void ShowCheckResults(AiMagicVoice ai)
        {
            int cpu = 0, gpu = 0, dummy = 0;
            ai.GetCheckResults(ref cpu, ref gpu, ref dummy);
            var failed = new List<string>();
            if (cpu != 1) failed.Add("CPU");
            if (gpu != 1) failed.Add("GPU");
            if (dummy != 1) failed.Add("dummy");
            ShowWarning(string.Format((string)FindResource("Text_MagicVoice2_CheckFailed"), string.Join(", ", failed)));
        }

        /// <summary>
        /// Shown unless the user asked not to see the warning again.
        /// </summary>
        private void ShowWarning(string text)
        {
            if (ucWarningDialog.iniFile.Read("WarningDialog", "DoNotShowAgain") != "true")
            {
                ucWarningDialog.SetErrorDescText(text);
                ucWarningDialog.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The target's default pitch: from the pitch estimate when there is one, else from the
        /// speaker's and the target's genders.
        /// </summary>
        private void ApplyDefaultPitch()
        {
            if (aiMagicVoice == null || Cmb_Target.SelectedIndex < 0)
            {
                return;
            }
            double pitch = aiMagicVoice.GetDefaultPitchValue(Cmb_Target.SelectedIndex, aiMagicVoice.GetSpeakerGender());
            aiMagicVoice.SetPitchValue(pitch);
            isRefreshing = true;
            SetPitchSlider(pitch);
            isRefreshing = false;
        }

        private void Btn_Enable_Click(object sender, RoutedEventArgs e)
        {
            magicVoice.SetEnable(Btn_Enable.IsChecked == true);
            ShowLastError(magicVoice);
        }

        private void Cmb_Target_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isRefreshing || Cmb_Target.SelectedIndex < 0)
            {
                return;
            }
            magicVoice.SetTarget((MagicVoice2Target)(0x80 | Cmb_Target.SelectedIndex));
            if (aiMagicVoice != null)
            {
                changeTargetTimer.Start();
            }
            ShowLastError(magicVoice);
        }

        private void Cmb_SpeakerGender_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isRefreshing)
            {
                return;
            }
            aiMagicVoice.SetSpeakerGender(Cmb_SpeakerGender.SelectedIndex);
            ApplyDefaultPitch();
            ShowLastError(aiMagicVoice);
        }

        private void Slider_Pitch_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isRefreshing)
            {
                return;
            }
            aiMagicVoice.SetPitchValue(Math.Round(e.NewValue, 1));
            Label_PitchValue.Content = e.NewValue.ToString("0.0");
        }

        private void Cmb_AiNrMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isRefreshing)
            {
                return;
            }
            // Items are in mode order: 0 off, 1 AI noise reduction, 2 audio alignment.
            aiMagicVoice.SetAiNrRecordingMode(Cmb_AiNrMode.SelectedIndex);
        }

        /// <summary>
        /// Pressed, it clears the old estimate and starts a new one (which turns the voice on);
        /// the timer then waits for the result. Released, it stops the estimation.
        /// </summary>
        private void Btn_Estimation_Click(object sender, RoutedEventArgs e)
        {
            if (Btn_Estimation.IsChecked == true)
            {
                aiMagicVoice.ClearPitchEstimationResult();
                aiMagicVoice.StartPitchEstimation();
                Label_Estimation.Content = FindResource("Text_MagicVoice2_Estimating");
                estimationTimer.Start();
            }
            else
            {
                StopEstimation();
                Label_Estimation.Content = "";
            }
            ShowLastError(aiMagicVoice);
        }

        /// <summary>
        /// Once the estimate is done, it is shown and the target's pitch follows it.
        /// </summary>
        private void EstimationTimer_Tick(object sender, EventArgs e)
        {
            if (!aiMagicVoice.IsPitchEstimationDone())
            {
                return;
            }
            StopEstimation();
            Label_Estimation.Content = aiMagicVoice.GetPitchEstimationValue().ToString("0.0");
            ApplyDefaultPitch();
            ShowLastError(aiMagicVoice);
        }

        /// <summary>
        /// The target's default pitch is applied once the driver has changed the target.
        /// </summary>
        private void ChangeTargetTimer_Tick(object sender, EventArgs e)
        {
            if (!aiMagicVoice.IsChangeTargetDone())
            {
                return;
            }
            changeTargetTimer.Stop();
            ApplyDefaultPitch();
        }

        /// <summary>
        /// The slider follows the auto pitch; once finished, the pitch is kept and the driver
        /// leaves the auto pitch mode.
        /// </summary>
        private void AutoPitchTimer_Tick(object sender, EventArgs e)
        {
            bool finished = false;
            double pitch = Math.Round(aiMagicVoice.GetAutoPitchValue(ref finished), 1);
            isRefreshing = true;
            SetPitchSlider(pitch);
            isRefreshing = false;
            if (finished)
            {
                autoPitchTimer.Stop();
                aiMagicVoice.SetPitchValue(pitch);
                aiMagicVoice.SetDebugModePropertyDefaultSetting();
            }
        }

        private void StopEstimation()
        {
            estimationTimer.Stop();
            Btn_Estimation.IsChecked = false;
            aiMagicVoice.StopPitchEstimation();
            aiMagicVoice.SetDebugModePropertyDefaultSetting();
        }
    }
}
