using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NotepadPlusPlusClone.Behaviors
{
    public static class PulseHighlight
    {
        /// <summary>
        /// Attached int that pulses a Border when it changes to a non-zero value. Setting the same
        /// value again raises no change callback, so a caller must change the number each time, for
        /// example by incrementing it.
        /// </summary>
        public static readonly DependencyProperty TriggerProperty =
            DependencyProperty.RegisterAttached(
                "Trigger",
                typeof(int),
                typeof(PulseHighlight),
                new PropertyMetadata(0, OnTriggerChanged));

        // Each cycle fades from the highlight colour to transparent; the pulse repeats
        // the cycle PULSE_CYCLES times.
        private static readonly TimeSpan PULSE_CYCLE_DURATION = TimeSpan.FromMilliseconds(900);
        /// <summary>
        /// A full pulse lasts 3 × 900 ms = 2.7 s.
        /// </summary>
        private const int PULSE_CYCLES = 3;
        // Warm-gold highlight at 180/255 alpha so the pulse stays visible on saturated themes.
        private static readonly Color PULSE_START_COLOR = Color.FromArgb(0xB4, 0xFF, 0xD7, 0x00);

        public static int GetTrigger(DependencyObject obj)
        {
            if (obj is null) throw new ArgumentNullException(nameof(obj));
            return (int)obj.GetValue(TriggerProperty);
        }

        public static void SetTrigger(DependencyObject obj, int value)
        {
            if (obj is null) throw new ArgumentNullException(nameof(obj));
            obj.SetValue(TriggerProperty, value);
        }

        private static void OnTriggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only a Border can pulse; on any other element the trigger is ignored.
            if (d is not Border border) return;

            // A zero value resets the trigger without pulsing.
            if ((int)e.NewValue == 0) return;

            PlayPulse(border);
        }

        /// <summary>
        /// Drives the ColorAnimation on the given border's background brush. Kept public so
        /// callers that mustn't rely on DataTrigger ordering can drive it directly.
        /// </summary>
        public static void PlayPulse(Border border)
        {
            if (border is null) throw new ArgumentNullException(nameof(border));

            // Each pulse installs a fresh brush, replacing the current Background and any brush
            // still animating, so a retrigger restarts the fade instead of stacking. The animation
            // holds Transparent when it ends.
            var brush = new SolidColorBrush(Colors.Transparent);
            border.Background = brush;

            var animation = new ColorAnimation
            {
                From = PULSE_START_COLOR,
                To = Colors.Transparent,
                Duration = new Duration(PULSE_CYCLE_DURATION),
                RepeatBehavior = new RepeatBehavior(PULSE_CYCLES)
            };

            brush.BeginAnimation(SolidColorBrush.ColorProperty, animation);
        }
    }
}
