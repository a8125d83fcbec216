/*
 * Builds a ribbon button that acts as a toggle. Each click flips IsChecked and, when both
 * ImageSourceChecked and ImageSourceUnchecked are set, copies the matching one into
 * ImageSourceLarge. The two image properties and IsVisibleToEye are dependency properties, so they
 * can be bound or styled.
 */
using System;
using ActiproSoftware.Windows.Controls.Ribbon.Controls;
using System.Windows;
using System.Windows.Media;

namespace TalvoTo
{
    public class RibbonToggleButton : ActiproSoftware.Windows.Controls.Ribbon.Controls.Button
    {
        public RibbonToggleButton()
        {
            Click += new EventHandler<ExecuteRoutedEventArgs>(RibbonToggleButton_Click);
            // This keeps the button from taking keyboard focus.
            Focusable = false;
        }

        void RibbonToggleButton_Click(object sender, ExecuteRoutedEventArgs e)
        {
            // The state flips before the image choice, so the image below matches the new state.
            IsChecked = !IsChecked;

            // If either image is unset, ImageSourceLarge is left as it was. For example, a click
            // that turns IsChecked to true with both images set shows ImageSourceChecked.
            if (ImageSourceChecked != null && ImageSourceUnchecked != null)
            {
                if (IsChecked == true)
                {
                    ImageSourceLarge = (ImageSource)ImageSourceChecked;
                }
                else
                    ImageSourceLarge = (ImageSource)ImageSourceUnchecked;
            }
        }

        public ImageSource ImageSourceChecked
        {
            get { return (ImageSource)GetValue(ImageSourceCheckedProperty); }
            set { SetValue(ImageSourceCheckedProperty, value); }
        }

        public ImageSource ImageSourceUnchecked
        {
            get { return (ImageSource)GetValue(ImageSourceUncheckedProperty); }
            set { SetValue(ImageSourceUncheckedProperty, value); }
        }

        /// <summary>
        /// Both image properties are registered without metadata, so they default to null and no
        /// swap happens until both are assigned.
        /// </summary>
        public static readonly DependencyProperty ImageSourceCheckedProperty =
            DependencyProperty.Register("ImageSourceChecked", typeof(ImageSource), typeof(RibbonToggleButton));
        public static readonly DependencyProperty ImageSourceUncheckedProperty =
            DependencyProperty.Register("ImageSourceUnchecked", typeof(ImageSource), typeof(RibbonToggleButton));


        /// <summary>
        /// This property defaults to false, and nothing in this class reads it.
        /// </summary>
        public static readonly DependencyProperty IsVisibleToEyeProperty =
            DependencyProperty.Register("IsVisibleToEye", typeof(bool), typeof(RibbonToggleButton), new FrameworkPropertyMetadata((bool)false));
        public bool IsVisibleToEye
        {
            get { return (bool)GetValue(IsVisibleToEyeProperty); }
            set { SetValue(IsVisibleToEyeProperty, value); }
        }
    }
}
