/*
 * Stand-in for the WpfAnimatedGif package, which NuGet does not serve here. AnimatedSource shows its
 * image in the Image as a still picture; no animation plays, so every controller reports one frame
 * and never changes frame, and ImageViewer's slideshow always falls back to its timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior),
            new PropertyMetadata(null, (image, e) => ((Image)image).Source = (ImageSource)e.NewValue));

        public static ImageSource GetAnimatedSource(Image image) => (ImageSource)image.GetValue(AnimatedSourceProperty);

        public static void SetAnimatedSource(Image image, ImageSource value) => image.SetValue(AnimatedSourceProperty, value);

        public static ImageAnimationController GetAnimationController(Image image) =>
            image.Source == null ? null : new ImageAnimationController();
    }

    public sealed class ImageAnimationController
    {
        public int FrameCount => 1;

        public int CurrentFrame => 0;

        /// <summary>Never raised: the one frame never changes.</summary>
        public event EventHandler CurrentFrameChanged { add { } remove { } }
    }
}
