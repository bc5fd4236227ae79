/*
 * Decides whether a frame's pixels show scene content rather than a nearly uniform or black image.
 * It samples the array at a fixed stride, then requires both enough pixels above a low luminance
 * floor and enough luminance variance.
 */
using UnityEngine;

namespace Sytedex.App
{
    public static class FrameContentValidator
    {
        public static bool HasSceneContent(Color32[] pixels)
        {
            if (pixels == null || pixels.Length < 256) return false;

            // The stride keeps the sample near 8192 pixels. For example, 1920×1080 = 2,073,600
            // pixels gives stride 253, or about 8,200 samples. Arrays smaller than 8192 use stride
            // 1.
            int stride = Mathf.Max(1, pixels.Length / 8192);
            int sampled = 0;
            int nonWhite = 0;
            double luminance = 0;
            double luminance2 = 0;

            for (int i = 0; i < pixels.Length; i += stride)
            {
                Color32 pixel = pixels[i];
                double pixelLuminance = 0.2126 * pixel.r + 0.7152 * pixel.g + 0.0722 * pixel.b;
                luminance += pixelLuminance;
                luminance2 += pixelLuminance * pixelLuminance;
                sampled++;
                if (pixelLuminance > 8.0) nonWhite++;
            }

            double mean = luminance / sampled;
            double variance = luminance2 / sampled - mean * mean;
            // Passes only when more than 2% of samples exceed luminance 8 and the variance exceeds
            // 25, which is a standard deviation above 5 on the 0–255 scale.
            return (double)nonWhite / sampled > 0.02 && variance > 25.0;
        }
    }
}
