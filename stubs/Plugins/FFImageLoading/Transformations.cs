// Stand-in for FFImageLoading's transformations (FFImageLoading.Work.ITransformation and
// FFImageLoading.Transformations.CropTransformation): plain settings objects, no pixels.
namespace FFImageLoading.Work
{
    public interface ITransformation
    {
        /// <summary>Names the transformation and its settings (used as part of a cache key).</summary>
        string Key { get; }
    }
}

namespace FFImageLoading.Transformations
{
    using System.Globalization;
    using FFImageLoading.Work;

    /// <summary>
    /// Crops an image to the aspect CropWidthRatio:CropHeightRatio, starting at the offset and
    /// zoomed by ZoomFactor.
    /// </summary>
    public class CropTransformation : ITransformation
    {
        public double XOffset { get; set; }
        public double YOffset { get; set; }
        public double CropWidthRatio { get; set; } = 1;
        public double CropHeightRatio { get; set; } = 1;
        public double ZoomFactor { get; set; } = 1;

        public string Key => string.Format(CultureInfo.InvariantCulture,
            "CropTransformation,xOffset={0},yOffset={1},cropWidthRatio={2},cropHeightRatio={3},zoomFactor={4}",
            XOffset, YOffset, CropWidthRatio, CropHeightRatio, ZoomFactor);
    }
}
