using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ComputerVision;

/// <summary>
/// Byte-level comparison of two GDI+ bitmaps. Both methods compare raw locked memory in the first
/// bitmap's pixel format, so padding bytes at the end of each row count as differences.
/// </summary>
static class BitmapCompare
{
    /// <summary>
    /// Compares two bitmaps to determine if they are identical.
    /// </summary>
    /// <param name="bmp1">The first bitmap to compare.</param>
    /// <param name="bmp2">The second bitmap to compare.</param>
    /// <returns>True if the bitmaps are identical, false otherwise.</returns>
    public static bool AreBitmapsEqual(Bitmap bmp1, Bitmap bmp2)
    {
        if (bmp1 == null || bmp2 == null)
            return false;

        if (bmp1.Width != bmp2.Width || bmp1.Height != bmp2.Height)
            return false;

        if (bmp1 == bmp2)
            return true;

        // Both bitmaps are locked in the first one's pixel format, so both buffers have its stride.
        BitmapData data1 = bmp1.LockBits(new Rectangle(0, 0, bmp1.Width, bmp1.Height), ImageLockMode.ReadOnly,
            bmp1.PixelFormat);
        BitmapData data2 = null;

        try
        {
            data2 = bmp2.LockBits(new Rectangle(0, 0, bmp2.Width, bmp2.Height), ImageLockMode.ReadOnly,
                bmp1.PixelFormat);
            // The buffer length comes from the first bitmap's stride. For example, a 100x50
            // image at 32bpp has a stride of 400, giving 20,000 bytes.
            var bytes = Math.Abs(data1.Stride) * bmp1.Height;
            byte[] buffer1 = new byte[bytes];
            byte[] buffer2 = new byte[bytes];

            Marshal.Copy(data1.Scan0, buffer1, 0, bytes);
            Marshal.Copy(data2.Scan0, buffer2, 0, bytes);

            for (int i = 0; i < bytes; i++)
            {
                if (buffer1[i] != buffer2[i])
                    return false;
            }

            // This point is reached only when every byte in the locked range matched.
            return true;
        }
        finally
        {
            // Unlocking in finally releases both locks even after the early return inside the
            // loop.
            bmp1.UnlockBits(data1);
            if (data2 != null)
                bmp2.UnlockBits(data2);
        }
    }

    /// <summary>
    /// Calculates the percentage difference between two bitmaps.
    /// </summary>
    /// <param name="bmp1">The first bitmap to compare.</param>
    ///  <param name="bmp2">The second bitmap to compare.</param>
    /// <returns>The percentage of bytes that are different between the two bitmaps.</returns>
    public static double GetBitmapDifferencePercentage(Bitmap bmp1, Bitmap bmp2) {
        if (bmp1 == null || bmp2 == null) {
            // Sentinel values above 100 mean "not comparable". Callers must not treat the result
            // as a plain percentage without checking for these.
            return 200; // Maximum difference for null bitmaps
        }
        
        if (bmp1.Width != bmp2.Width || bmp1.Height != bmp2.Height) {
            return 300; // Maximum difference for different sized bitmaps
        }

        if (bmp1 == bmp2) {
            return 0;
        }

        BitmapData data1 = bmp1.LockBits(new Rectangle(0, 0, bmp1.Width, bmp1.Height), ImageLockMode.ReadOnly, bmp1.PixelFormat);
        BitmapData data2 = null;

        try {
            data2 = bmp2.LockBits(new Rectangle(0, 0, bmp2.Width, bmp2.Height), ImageLockMode.ReadOnly, bmp1.PixelFormat);
            var bytes = Math.Abs(data1.Stride) * bmp1.Height;
            byte[] buffer1 = new byte[bytes];
            byte[] buffer2 = new byte[bytes];

            Marshal.Copy(data1.Scan0, buffer1, 0, bytes);
            Marshal.Copy(data2.Scan0, buffer2, 0, bytes);

            int differentBytes = 0;
            for (int i = 0; i < bytes; i++) {
                if (buffer1[i] != buffer2[i])
                    differentBytes++;
            }

            // The result is the share of differing bytes, not pixels. For example, 500 differing
            // bytes out of 20,000 gives 2.5.
            return (double)differentBytes / bytes * 100;
        }
        finally {
            bmp1.UnlockBits(data1);
            if (data2 != null)
                bmp2.UnlockBits(data2);
        }
    }
}
