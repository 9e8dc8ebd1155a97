/*
 * xUnit tests that draw small bitmaps with System.Drawing into one random temporary folder. They
 * run Algorithms.Program.Main on them with command-line options and read back the .nc files
 * written beside them, checking Z values pixel by pixel. Each test uses its own base name, so
 * output files do not collide. One test calls output_image directly, and another captures the
 * console to check that an unknown option stops the run.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public class ConverterTests
{
    /// <summary>
    /// Created once when the class is first used; every test writes its bitmap and reads its output
    /// here.
    /// </summary>
    static readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    // draws on a white 24-bit bitmap, saves it as <name>.bmp and runs the start on it with the options
    static void draw_and_convert(string name, int width, int height, Action<Graphics> draw, params string[] options)
    {
        string path = Path.Combine(folder, name + ".bmp");
        using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                draw(g);
            }
            bmp.Save(path, ImageFormat.Bmp);
        }
        convert(path, options);
    }

    static void convert(string path, params string[] options)
    {
        // Builds arguments as a shell would pass them: the bitmap path first, then the options.
        string[] args = new string[options.Length + 1];
        args[0] = path;
        options.CopyTo(args, 1);
        Algorithms.Program.Main(args);
    }

    static string[] nc_lines(string name, string suffix)
    {
        return File.ReadAllLines(Path.Combine(folder, name + suffix + ".nc"));
    }

    // the Z of the G01 line at pixel (x, y) of the bitmap as drawn, y from its top, at 1 mm a pixel
    static string z_at(string[] nc, int x, int y, int height)
    {
        // Row Y counts from the bitmap's bottom, so pixel (2, 2) in an 8-pixel-high image is the
        // line starting G01 X2.000 Y5.000 Z. With no such line, Array.Find gives null and the test
        // fails.
        string start = "G01 X" + x + ".000 Y" + (height - 1 - y) + ".000 Z";
        return Array.Find(nc, line => line.StartsWith(start)).Substring(start.Length);
    }

    static readonly Brush grey = new SolidBrush(Color.FromArgb(128, 128, 128));

    static void black(Graphics g, int x, int y, int size)
    {
        g.FillRectangle(Brushes.Black, x, y, size, size);
    }

    [Fact]
    public void laser_pointing_and_writing_write_the_raster_program()
    {
        // 5 mm over 10 pixels makes 0.5 mm a pixel. The black pixel (3, 2) is expected at X1.500
        // Y2.500 (8 - 1 - 2 = 5 rows up), cut to Z-255, while its white neighbour at X1.000 stays
        // at 0.
        draw_and_convert("laser", 10, 8, g => black(g, 3, 2, 1), "--width_length_mm", "5", "--laser_pointing_mode", "--laser_writing_mode");
        foreach (string suffix in new[] { "_laser_pointing_result", "_laser_writing_result" })
        {
            string[] nc = nc_lines("laser", suffix);
            Assert.Equal("G90 G21 F100.000", nc[0]);
            Assert.Equal("G00 Z1.000", nc[1]);
            Assert.Equal("G00 X0.000 Y0.000", nc[2]);
            Assert.Contains("G01 X1.500 Y2.500 Z-255.000", nc);
            Assert.Contains("G01 X1.000 Y2.500 Z0.000", nc);
            Assert.Equal("M30", nc[nc.Length - 1]);
        }
    }

    [Fact]
    public void U_mode_cuts_black_to_the_depth_and_grey_to_its_share()
    {
        draw_and_convert("U", 10, 8, g => { black(g, 2, 2, 1); g.FillRectangle(grey, 5, 2, 1, 1); },
            "--width_length_mm", "10", "--U_mode", "--U_mode_depth", "0.5");
        string[] nc = nc_lines("U", "_U_result");
        // Black cuts to the full U depth, grey only part of it, white not at all.
        Assert.Equal("-0.500", z_at(nc, 2, 2, 8));
        Assert.Equal("-0.249", z_at(nc, 5, 2, 8));
        Assert.Equal("0.000", z_at(nc, 4, 2, 8));
    }

    [Fact]
    public void monochromatic_mode_cuts_grey_to_the_full_depth()
    {
        draw_and_convert("mono", 10, 8, g => g.FillRectangle(grey, 5, 2, 1, 1),
            "--width_length_mm", "10", "--U_mode", "--U_mode_depth", "0.5", "--monochromatic_mode");
        Assert.Equal("-0.500", z_at(nc_lines("mono", "_U_result"), 5, 2, 8));
    }

    [Fact]
    public void V_mode_cuts_deeper_inside_a_shape_up_to_the_max_depth()
    {
        draw_and_convert("V", 12, 12, g => black(g, 2, 2, 7), "--width_length_mm", "12", "--V_mode", "--V_mode_slope_ratio", "0.1", "--V_mode_max_depth", "0.35");
        string[] nc = nc_lines("V", "_V_result");
        // The 7-pixel square spans 2 to 8. Its edge pixel is expected at -0.300, its centre capped
        // at the 0.35 max depth, and the pixel outside stays uncut.
        Assert.Equal("-0.300", z_at(nc, 2, 5, 12));
        Assert.Equal("-0.350", z_at(nc, 5, 5, 12));
        Assert.Equal("0.000", z_at(nc, 1, 5, 12));
    }

    [Fact]
    public void reversal_swaps_cut_and_uncut()
    {
        draw_and_convert("reversal", 10, 8, g => black(g, 3, 2, 3), "--width_length_mm", "10", "--laser_pointing_mode", "--reversal");
        string[] nc = nc_lines("reversal", "_laser_pointing_result");
        // Heights 0 and -255 swap under reversal: the inside of the black square becomes uncut and
        // the white outside is cut.
        Assert.Equal("0.000", z_at(nc, 4, 3, 8));
        Assert.Equal("-255.000", z_at(nc, 1, 3, 8));
    }

    [Fact]
    public void tool_diamater_compensation_leaves_what_the_tool_cannot_reach()
    {
        draw_and_convert("tool", 16, 10, g => { black(g, 2, 4, 1); black(g, 6, 2, 5); },
            "--width_length_mm", "16", "--U_mode", "--U_mode_depth", "0.5", "--tool_diamater_compensation", "--tool_diamater", "3");
        string[] nc = nc_lines("tool", "_U_result");
        // A 3 mm tool at 1 mm a pixel gives r = 1.5. The lone black pixel (2, 4) has white
        // neighbours and is lifted to 0. The centre (8, 4) of the 5-pixel square keeps -0.5. Edge
        // pixels (6, 4) and (8, 2) touch white and are lifted.
        Assert.Equal("0.000", z_at(nc, 2, 4, 10));
        Assert.Equal("-0.500", z_at(nc, 8, 4, 10));
        Assert.Equal("0.000", z_at(nc, 6, 4, 10));
        Assert.Equal("0.000", z_at(nc, 8, 2, 10));
    }

    [Fact]
    public void a_1_bit_bitmap_is_read()
    {
        string path = Path.Combine(folder, "onebit.bmp");
        using (Bitmap bmp = new Bitmap(24, 8, PixelFormat.Format1bppIndexed))
        {
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, 24, 8), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            byte[] row = new byte[data.Stride];
            for (int y = 0; y < 8; y++)
            {
                // Each byte holds eight pixels, the leftmost in the high bit, and a set bit is
                // white here. 0xDF clears the third bit from the top of byte 1, which is pixel 8 +
                // 2 = 10.
                for (int b = 0; b < row.Length; b++) row[b] = 0xFF;
                if (y == 3) row[1] = 0xDF; // x = 10 black
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            bmp.Save(path, ImageFormat.Bmp);
        }
        convert(path, "--width_length_mm", "24", "--laser_pointing_mode");
        string[] nc = nc_lines("onebit", "_laser_pointing_result");
        Assert.Equal("-255.000", z_at(nc, 10, 3, 8));
        Assert.Equal("0.000", z_at(nc, 11, 3, 8));

        // a 4-bit bitmap has no whole byte a pixel: it is refused, not divided by zero
        string four_bit_path = Path.Combine(folder, "fourbit.bmp");
        using (Bitmap bmp = new Bitmap(8, 8, PixelFormat.Format4bppIndexed)) bmp.Save(four_bit_path, ImageFormat.Bmp);
        convert(four_bit_path, "--width_length_mm", "8", "--laser_pointing_mode");
        Assert.False(File.Exists(Path.Combine(folder, "fourbit_laser_pointing_result.nc")));
    }

    [Fact]
    public void output_image_saves_the_array_as_grey()
    {
        string path = Path.Combine(folder, "output.png");
        byte[,] output_arr = { { 0, 100, 255 }, { 200, 50, 10 } };
        // The array is indexed [row, column], and each value is expected as an equal-channel grey
        // pixel at (column, row).
        BMPNC_Converter.Program.output_image(path, new Algorithms.analyze_props { width = 3, height = 2 }, 0, output_arr);
        using (Bitmap bmp = new Bitmap(path))
        {
            for (int j = 0; j < 2; j++)
                for (int k = 0; k < 3; k++)
                    Assert.Equal(Color.FromArgb(output_arr[j, k], output_arr[j, k], output_arr[j, k]).ToArgb(), bmp.GetPixel(k, j).ToArgb());
        }
    }

    [Fact]
    public void an_unknown_option_converts_nothing()
    {
        StringWriter output = new StringWriter();
        TextWriter console = Console.Out;
        // The message goes to Console.Out, so it is captured here, and the real writer is restored
        // even if the call throws.
        Console.SetOut(output);
        try
        {
            draw_and_convert("unknown", 10, 8, g => black(g, 3, 2, 1), "--laser_pointing_mode", "--no_such_option");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("unknown option: --no_such_option", output.ToString().Trim());
        // Main returns on the unknown option before calling the converter, so no program is
        // written.
        Assert.False(File.Exists(Path.Combine(folder, "unknown_laser_pointing_result.nc")));
    }
}
