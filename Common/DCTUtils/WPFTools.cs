using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DCTUtils
{
    /// <summary>
    /// Loads images from files for WPF windows and controls (window icons, menu icons, logos).
    /// </summary>
    /// <remarks>
    /// A missing file gives null: the window or control is shown without that image (Window.Icon = null gives the default
    /// icon, Image.Source = null shows nothing). MainWindow's constructor loads every image unguarded (BrandApplication), so a
    /// missing image must not stop the program. A file that exists but is not an image throws, as its callers expect
    /// (SetMenuImage wraps the error in "Failed to set menu image.").
    /// The images are read whole at once (the file is not kept open) and frozen, so they may be used from any thread.
    /// </remarks>
    public static class WPFTools
    {
        /// <summary>
        /// Loads an icon (.ico, all its sizes) or any other image (e.g. .png) for Window.Icon.
        /// </summary>
        /// <param name="path">Full path of the file.</param>
        /// <returns>The image, or null when the file does not exist.</returns>
        public static ImageSource LoadIconFromFile(string path)
        {
            // Existence and loading are separate steps; a file removed in between throws.
            if (!File.Exists(path))
            {
                return null;
            }

            // BitmapFrame.Create needs an absolute URI, so a relative path is resolved against the
            // current folder. OnLoad reads the file now and releases it.
            BitmapFrame icon = BitmapFrame.Create(new Uri(Path.GetFullPath(path), UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // A frozen image cannot change and may be used from any thread.
            icon.Freeze();
            return icon;
        }

        /// <summary>
        /// Loads an image (e.g. .png) for Image.Source.
        /// </summary>
        /// <param name="path">Full path of the file.</param>
        /// <returns>The image, or null when the file does not exist.</returns>
        public static ImageSource LoadBitmapImageFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
            // Must be set before EndInit, which does the loading.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
