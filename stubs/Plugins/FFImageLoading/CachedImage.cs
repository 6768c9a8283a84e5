// Stand-in for FFImageLoading.Forms.CachedImage: a Xamarin.Forms Image that also carries the
// caching/retry/transformation settings the app sets on it. Loading is the Image's own.
using System;
using System.Collections.Generic;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        /// <summary>Decode at the size the view is shown at.</summary>
        public bool DownsampleToViewSize { get; set; }

        /// <summary>How many times a failed load is tried again.</summary>
        public int RetryCount { get; set; }

        /// <summary>Milliseconds between retries.</summary>
        public int RetryDelay { get; set; }

        /// <summary>How long a downloaded image is kept; null for the default.</summary>
        public TimeSpan? CacheDuration { get; set; }

        /// <summary>Shown while the image loads.</summary>
        public ImageSource LoadingPlaceholder { get; set; }

        /// <summary>Applied to the image after it loads, in order.</summary>
        public List<ITransformation> Transformations { get; set; } = new List<ITransformation>();
    }
}
