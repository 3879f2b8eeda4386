/*
 * Starts or stops a looping horizontal scroll of a label inside its Canvas parent by animating the
 * label's Canvas.Left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TordaVan.UserControls.EndpointControl
{
    public static class UIEffect
    {
        /// <summary>
        /// The label's parent must be a Canvas. ActualWidth is read once, when the animation is
        /// built, so the label should already be laid out.
        /// </summary>
        public static void MarqueeAnimation(bool isEnable, Label label)
        {
            if (isEnable)
            {
                // Removes any current Canvas.Left animation before a new one is built; the disable
                // branch does only this.
                label.BeginAnimation(Canvas.LeftProperty, null);

                Canvas canvas = label.Parent as Canvas;
                double labelWidth = label.ActualWidth;
                double canvasWidth = canvas.Width;

                DoubleAnimationUsingKeyFrames marquee = new DoubleAnimationUsingKeyFrames
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                marquee.KeyFrames.Add(new DiscreteDoubleKeyFrame
                {
                    Value = 0,
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1))
                });
                // The label slides to canvasWidth minus labelWidth between 1 and 4 seconds, holds
                // there until 5 seconds, and then the cycle repeats. For example, a label 300 wide
                // in a canvas 200 wide ends at -100, which brings its right edge to the canvas
                // edge.
                marquee.KeyFrames.Add(new LinearDoubleKeyFrame
                {
                    Value = -labelWidth + canvasWidth,
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(4))
                });
                marquee.KeyFrames.Add(new DiscreteDoubleKeyFrame
                {
                    Value = -labelWidth + canvasWidth,
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(5))
                });

                Storyboard.SetTarget(marquee, label);
                Storyboard.SetTargetProperty(marquee, new PropertyPath("(Canvas.Left)"));

                Storyboard storyboard = new Storyboard();
                storyboard.Children.Add(marquee);
                storyboard.Begin();
            }
            else
            {
                label.BeginAnimation(Canvas.LeftProperty, null);
            }
        }
    }
}
