/*
 * Drives a six-step head-tracking walkthrough in its own window and highlights parts of a
 * HeadTrackingGuideControl that lives outside it. The constructor stores the guide and the
 * endpoint. Window_Loaded shows step 1 and reads whether orientation tracking is already on. The
 * Next and Prev handlers move stepPhase and call OnPhaseChange, which swaps the picture and text,
 * toggles the highlight overlays and starts or stops a looping test sound. Next stays disabled on
 * step 1 until isEnableHeadTrackingPressed is true, which the owning control can set before
 * calling CheckStepState again.
 */
using TordaVan.EffectControls.MagicVoice2;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;

namespace TordaVan.EffectControls.HeadTracking
{
    /// <summary>
    /// GuideWindow.xaml 的互動邏輯
    /// </summary>
    public partial class GuideWindow : Window
    {
        /// <summary>
        /// Current step, 1 to 6 while the window is on screen; Next can push it to 7, which closes
        /// the window.
        /// </summary>
        private int stepPhase;
        private const int stepPhaseMin = 1;
        private const int stepPhaseMax = 6;
        private Guid AudioEndpointUID = System.Guid.Empty;
        /// <summary>
        /// Overlay shared with the caller; this window only changes the visibility of it and of its
        /// highlight elements.
        /// </summary>
        private HeadTrackingGuideControl htGuide;
        /// <summary>
        /// Stays null when the test sound file is missing, so every use is null-conditional.
        /// </summary>
        private MediaPlayer mediaPlayer;

        /// <summary>
        /// Mirrors the orientation-enable switch; it is set at load from the driver and later by
        /// the owning control before that control calls CheckStepState.
        /// </summary>
        public bool isEnableHeadTrackingPressed { get; set; }

        public GuideWindow(HeadTrackingGuideControl guide, System.Guid audioEndpointUID)
        {
            this.InitializeComponent();
            htGuide = guide;
            stepPhase = stepPhaseMin;
            AudioEndpointUID = audioEndpointUID;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs before the property read, so step 1 first disables Next; CheckStepState
            // below enables it again if tracking is already on.
            OnPhaseChange(stepPhase);
            htGuide.Visibility = Visibility.Visible;

            int iHeadTrackingOrientationEnable = 1;
            Driver.XearSDK.CmErr errorCode;
            Driver.XearSDK.GetProperty(AudioEndpointUID, "HeadTracking_Orientation_Enable", out iHeadTrackingOrientationEnable, out errorCode);
            // Any value other than 1 counts as off.
            isEnableHeadTrackingPressed = (iHeadTrackingOrientationEnable == 1);
            CheckStepState();

            // The player is created after OnPhaseChange(1), which does not use it, so nothing
            // plays before step 5.
            InitTestSound();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stops the looping test sound when the window goes away.
            mediaPlayer?.Stop();
            mediaPlayer?.Close();
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            // Hides the shared overlay before closing, because the overlay is not part of this
            // window.
            htGuide.Visibility = Visibility.Hidden;
            this.Close();
        }

        private void Button_StepNext_Click(object sender, RoutedEventArgs e)
        {
            // Lets stepPhase go one past the last step: 6 becomes 7, and the check below treats
            // that as Finish.
            if (stepPhase <= stepPhaseMax)
            {
                stepPhase++;
            }

            if (stepPhase > stepPhaseMin)
            {
                Button_Prev.IsEnabled = true;
            }
            
            // On the last step Next is restyled as a Finish button.
            if (stepPhase == stepPhaseMax)
            {
                Button_Next.Style = (Style)this.FindResource("Button_StepFinish_Style");
            }

            // Reached by pressing Finish on step 6: 6 becomes 7 and the window closes.
            // OnPhaseChange(7) then takes the default case, hides all highlights and leaves the
            // image and text unchanged.
            if (stepPhase == (stepPhaseMax + 1))
            {
                Button_Close_Click(null, null);
            }

            OnPhaseChange(stepPhase);
        }

        private void Button_StepPrev_Click(object sender, RoutedEventArgs e)
        {
            // Stays at 1 when Prev is pressed again on the first step.
            if (stepPhase > stepPhaseMin)
            {
                stepPhase--;
            }
            
            // Going from step 6 back to 5 restores the normal Next style.
            if (stepPhase == (stepPhaseMax - 1))
            {
                Button_Next.Style = (Style)this.FindResource("Button_StepNext_Style");
            }

            if (stepPhase == stepPhaseMin)
            {
                Button_Prev.IsEnabled = false;
            }
            
            OnPhaseChange(stepPhase);
        }

        private void OnPhaseChange(int step)
        {
            label_Step.Content = step.ToString();
            // Every overlay starts hidden. Each case turns on only the highlights its step needs,
            // and an unknown step leaves all four hidden.
            bool isSwitch = false;
            bool isFrame = false;
            bool isReCenter = false;
            bool isWave = false;
            switch (step)
            {
                case 1:
                    Img_Guide.Source = (ImageSource)this.FindResource("Img_Step01");
                    isSwitch = true;
                    isFrame = false;
                    isReCenter = false;
                    isWave = false;
                    // Step 1 waits for tracking to be switched on; CheckStepState after the switch
                    // enables Next again when tracking is already on.
                    Button_Next.IsEnabled = false;
                    break;
                case 2:
                    Img_Guide.Source = (ImageSource)this.FindResource("Img_Step02");
                    isSwitch = false;
                    isFrame = false;
                    isReCenter = true;
                    isWave = false;
                    // Tracking is reset through the driver each time step 2 is entered, including
                    // when coming back from step 3.
                    Driver.DriverInstance.getInstance().HeadTrackingReset();
                    break;
                case 3:
                    Img_Guide.Source = (ImageSource)this.FindResource("Img_Step03");
                    isSwitch = false;
                    isFrame = true;
                    isReCenter = false;
                    isWave = false;
                    break;
                case 4:
                    Img_Guide.Source = (ImageSource)this.FindResource("Img_Step04");
                    Label_Playing.Visibility = Visibility.Hidden;
                    isSwitch = false;
                    isFrame = true;
                    isReCenter = false;
                    isWave = false;
                    // Step 4 can be reached from 3 or by going back from 5, so it stops any sound
                    // that is playing.
                    mediaPlayer?.Stop();
                    break;
                case 5:
                    // Steps 4 and 5 share one picture; step 5 adds the wave overlay and the
                    // looping sound.
                    Img_Guide.Source = (ImageSource)this.FindResource("Img_Step04");
                    Label_Playing.Visibility = Visibility.Visible;
                    isSwitch = false;
                    isFrame = true;
                    isReCenter = false;
                    isWave = true;
                    mediaPlayer?.Play();
                    break;
                case 6:
                    Img_Guide.Source = (ImageSource)this.FindResource("Img_Step05");
                    Label_Playing.Visibility = Visibility.Hidden;
                    isSwitch = false;
                    isFrame = false;
                    isReCenter = false;
                    isWave = false;
                    mediaPlayer?.Stop();
                    break;

                default:
                    break;
            }

            CheckStepState();
            SetParameterToGuide(isSwitch, isFrame, isReCenter, isWave);

            // Text resources are named Text_Step_1 to Text_Step_6, so step 3 loads Text_Step_3;
            // steps outside that range keep the old text.
            if (stepPhaseMin <= step && step <= stepPhaseMax)
            {
                TextBlock_Content.Text = this.FindResource("Text_Step_" + step.ToString()).ToString();
            }
        }

        private void SetParameterToGuide(bool isSwitch, bool isFrame, bool isReCenter, bool isWave)
        {
            htGuide.Rect_Switch.Visibility = isSwitch? Visibility.Visible : Visibility.Hidden;
            htGuide.Rect_Frame.Visibility = isFrame ? Visibility.Visible : Visibility.Hidden;
            htGuide.Rect_ReCenter.Visibility = isReCenter ? Visibility.Visible : Visibility.Hidden;
            htGuide.Img_Wave.Visibility = isWave ? Visibility.Visible : Visibility.Hidden;
        }

        public void CheckStepState()
        {
            // Only ever enables Next, and only on step 1; on other steps Next keeps whatever state
            // the step handlers left it in.
            if (stepPhase == stepPhaseMin && isEnableHeadTrackingPressed == true)
            {
                Button_Next.IsEnabled = true;
            }
        }

        private void InitTestSound()
        {
            // Builds the path BaseDirectory\Resources\Sound\HeadTracking\ plus a file name
            // supplied by the driver instance.
            string soundFilePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources\\Sound\\HeadTracking\\",
                Driver.DriverInstance.getInstance().LoadTestSoundFileName());

            // With no file the player stays null and steps 4 to 6 run without sound.
            if (File.Exists(soundFilePath))
            {
                mediaPlayer = new MediaPlayer();
                Uri uri = new Uri(soundFilePath, UriKind.RelativeOrAbsolute);
                mediaPlayer.Open(uri);
                mediaPlayer.MediaEnded += new EventHandler(MediaPlayer_MediaEnded);
            }
        }


        /// <summary>
        /// Keeps the sound looping until step 4 or 6 stops it or the window unloads.
        /// </summary>
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            // Restart the playback when the media ends
            mediaPlayer.Position = TimeSpan.Zero;
            mediaPlayer.Play();
        }
    }
}
