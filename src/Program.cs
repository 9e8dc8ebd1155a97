/*
 * Converts a bitmap image into a height grid and hands it to the Algorithms routines that write NC
 * programs. Main reads the file's pixel format and stride, decodes the encoded image bytes into a
 * grayscale grid, flips it vertically and inverts it, optionally collapsing it to 0/1 values. It
 * then runs each enabled mode (laser pointing, laser writing, U, V) on the shared grid, each
 * building its own height array. Reversal and tool diameter compensation are applied before
 * output, in that order. The analyze_props object is filled in along the way and read by every
 * later step and by the Algorithms calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Algorithms;
using System.IO;

namespace BMPNC_Converter
{
    public class Program
    {
        /// <summary>
        ///  アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        public static void Main(Algorithms.analyze_props file_trans_prop)
        {
            
                // analize_file_path must name a readable image file; Main writes file_name, bit
                // depth, bytes per pixel, stride, size and mm-per-pixel ratio back into the same
                // props object before any mode runs.
                file_trans_prop.file_name = Path.GetFileNameWithoutExtension(file_trans_prop.analize_file_path);
                Console.WriteLine("Bitmap file loading...");
                if (file_trans_prop.analize_file_path == null)
                    return;
                Image img = Image.FromFile(file_trans_prop.analize_file_path);
                int pad;
                byte[,] arr;
                Bitmap bmp = (Bitmap)img;
                // The locked data is used only to read PixelFormat and Stride; pixel values come
                // from the encoded byte array further down.
                System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(
                              new Rectangle(0, 0, img.Width, img.Height),
                              System.Drawing.Imaging.ImageLockMode.ReadOnly,
                              img.PixelFormat);

                string pixcel_format_str = bmpData.PixelFormat.ToString();
                if (!pixcel_format_str.Contains("Format"))
                {
                    Console.WriteLine("未知のファイルフォーマットです.");
                    return;
                }

                string pixcel_format_str_replaced = pixcel_format_str.Replace("Format", "");
                int pixcelBitNum = 0;
                // Parses the leading digits of the format name, e.g. "Format24bppRgb" becomes
                // "24bppRgb"; "2" and "24" parse but "24b" fails, so 24 is kept.
                for (int i = 1; i < pixcel_format_str_replaced.Length; i++)
                {
                    bool is_parsable = Int32.TryParse(pixcel_format_str_replaced.Substring(0, i), out pixcelBitNum);
                    if (!is_parsable)
                    {
                        pixcelBitNum = Int32.Parse(pixcel_format_str_replaced.Substring(0, i-1));
                        break;
                    }
                }

                file_trans_prop.one_pixcel_bit = pixcelBitNum;
                // 24 bits gives 3 bytes, 32 gives 4, 8 gives 1; 1-bit images are forced to 1
                // because each bit is later expanded to its own byte, while 4-bit images stay at 0
                // and are rejected.
                file_trans_prop.one_pixcel_byte = file_trans_prop.one_pixcel_bit / 8;
                if (file_trans_prop.one_pixcel_bit == 1) file_trans_prop.one_pixcel_byte = 1;
                if (file_trans_prop.one_pixcel_byte == 0)
                {
                    Console.WriteLine("未対応のファイルフォーマットです.");
                    return;
                }
                file_trans_prop.stride = bmpData.Stride;
                file_trans_prop.width = img.Width;
                file_trans_prop.height = img.Height;
                // Extra columns per row. Example: width 10 at 24 bits has stride 32, so pad = 32 %
                // 10 = 2.
                pad = file_trans_prop.stride % file_trans_prop.width;
            

            if (file_trans_prop.one_pixcel_bit == 1)
            {
                // For 1-bit images the stride is in bytes but each bit becomes a column, so stride
                // is scaled by 8 before taking the remainder.
                pad = file_trans_prop.stride * 8 % file_trans_prop.width;
            }


            // Rows by columns, with the pad columns to the right of the real pixels.
            arr = new byte[file_trans_prop.height, file_trans_prop.width + pad];

            // Millimetres per pixel column, from the requested physical width in mm.
            file_trans_prop.pixel_to_abslute_length_ratio = (double)file_trans_prop.width_length_mm / (double)file_trans_prop.width;


            byte[] ary = ImageToByteArray(img);

            if (file_trans_prop.one_pixcel_bit == 1)
            {
                // Each byte becomes eight 0/1 bytes, most significant bit first. Example: 160 sets
                // bits 0 and 2, giving 1,0,1,0,0,0,0,0.
                byte[] new_ary = new byte[ary.Length * 8];
                for (int i = 0; i < ary.Length; i++)
                {
                    byte br = ary[i];
                    bool[] bit_ary = new bool[8];
                    if (br > 127)
                    {
                        bit_ary[0] = true;
                        br -= 128;
                    }
                    if (br > 63)
                    {
                        bit_ary[1] = true;
                        br -= 64;
                    }
                    if (br > 31)
                    {
                        bit_ary[2] = true;
                        br -= 32;
                    }
                    if (br > 15)
                    {
                        bit_ary[3] = true;
                        br -= 16;
                    }
                    if (br > 7)
                    {
                        bit_ary[4] = true;
                        br -= 8;
                    }
                    if (br > 3)
                    {
                        bit_ary[5] = true;
                        br -= 4;
                    }
                    if (br > 1)
                    {
                        bit_ary[6] = true;
                        br -= 2;
                    }
                    if (br > 0)
                    {
                        bit_ary[7] = true;
                    }
                    byte bit_ary_index = 0;
                    foreach (bool b in bit_ary)
                    {
                        new_ary[i * 8 + bit_ary_index] = b ? (byte)1 : (byte)0;
                        bit_ary_index++;
                    }
                }
                ary = new_ary;
            }


            // The byte array is read from its last byte backward, so the final bytes fill row 0
            // and each row is filled from its rightmost column leftward.
            int ary_index = ary.Length - 1;

            for (int j = 0; j < file_trans_prop.height; j++)
            {
                // 折り返し代
                for (int i = file_trans_prop.width + pad - 1; i >= 0; i--)
                {
                    int sum_color = 0;

                    // 折り返し代でないとき加算
                    if (i < file_trans_prop.width)
                    {
                        // A real pixel consumes one_pixcel_byte bytes, and their sum is averaged
                        // into one gray value.
                        for (int k = 0; k < file_trans_prop.one_pixcel_byte; k++)
                        {
                            sum_color += ary[ary_index];
                            ary_index--;
                        }
                    }
                    else
                    {
                        // A pad column consumes exactly one byte regardless of pixel size.
                        ary_index--;
                    }

                    // Example: channel bytes 10, 20 and 30 give (10+20+30)/3 = 20.
                    byte color = (byte)(sum_color / file_trans_prop.one_pixcel_byte);

                    //2値時の白判定を復統
                    if (file_trans_prop.one_pixcel_byte == 1 && sum_color == 1) color = 255;

                    // In 1-bit mode sum_color is 0 or 1, so the branch above maps a set bit to 255
                    // and a clear bit stays 0.
                    arr[j, i] = color;
                }
            }

            // 折り返し代を白塗り
            for (int i = file_trans_prop.width - 1; i < file_trans_prop.width + pad; i++)
            {
                // Paints every column from width-1 through the last pad column white, in every
                // row.
                for (int j = 0; j < file_trans_prop.height; j++)
                {
                    arr[j, i] = (byte)255;
                }
            }

            // 上下反転
            {
                // Vertical flip into a new array; columns keep their index.
                byte[,] new_arr = new byte[arr.GetLength(0), arr.GetLength(1)];
                for (int i = arr.GetLength(0) - 1; i >= 0; i--)
                {
                    // Row i moves to height-1-i; with 4 rows, row 0 goes to 3 and row 3 to 0.
                    int i_o = arr.GetLength(0) - i - 1;

                    for (int j = arr.GetLength(1) - 1; j >= 0; j--)
                    {
                        int j_o = j;

                        new_arr[i_o, j_o] = arr[i, j];
                    }
                }

                arr = new_arr;
            }

            //白黒反転と正負反転を同等に扱うためビットマップを反転　黒が0に　白が255に
            for (int i = 0; i < file_trans_prop.width - 1; i++)
            {
                // Both loops stop one short, so the last row and last column keep their flipped,
                // uninverted values.
                for (int j = 0; j < file_trans_prop.height - 1; j++)
                {
                    // 0 becomes 255 and 255 becomes 0; without monochromatic mode this value is
                    // stored as is.
                    byte color = (byte)(255 - arr[j, i]);
                    byte bw_conveted_color = color;
                    if (color == 0 && file_trans_prop.monochromatic_mode)
                    {
                        bw_conveted_color = 0;
                    }
                    else if (color != 0 && file_trans_prop.monochromatic_mode)
                    {
                        // In monochromatic mode any nonzero result becomes 1, so the grid holds
                        // only 0 and 1.
                        bw_conveted_color = 1;
                    }
                    else
                    {

                    }
                    arr[j, i] = bw_conveted_color;
                }
            }

            //レーザ照射モード
            if (file_trans_prop.laser_pointing_mode)
            {
                Console.WriteLine("Laser mode analyzing...");

                // Only the first width-1 columns and height-1 rows are copied; the last row and
                // column stay 0.
                byte[,] image_colored_arr = new byte[arr.GetLength(0), arr.GetLength(1)];
                for (int i = 0; i < file_trans_prop.width - 1; i++)
                {
                    for (int j = 0; j < file_trans_prop.height - 1; j++)
                    {
                        image_colored_arr[j, i] = arr[j, i];
                    }
                }
                double[,] hight_array = new double[image_colored_arr.GetLength(0), image_colored_arr.GetLength(1)];

                for (int i = 0; i < hight_array.GetLength(0); i++)
                {
                    for (int j = 0; j < hight_array.GetLength(1); j++)
                    {
                        // Larger values become deeper, negative heights; 0 stays at height 0.
                        hight_array[i, j] = image_colored_arr[i, j] * -1;
                    }
                }

                // Reversal runs before compensation, so compensation sees the reversed heights.
                if (file_trans_prop.reversal)
                {
                    hight_array = Algorithms.Negative_Positive_Reversal.Nega_Posi_Reversal(hight_array);
                }

                if (file_trans_prop.tool_diamater_compensation)
                {
                    hight_array = Algorithms.Program.tool_diamater_comp_method(hight_array, file_trans_prop);
                }

                // The suffix separates this mode's output from the other modes, which may all run
                // on one call.
                Algorithms.Program.hight_array_to_nc_program(hight_array, file_trans_prop, "_laser_pointing_result");

            }

            //レーザ描画モード
            if (file_trans_prop.laser_writing_mode)
            {
                Console.WriteLine("Laser mode analyzing...");


                // Same steps as the laser pointing block; only the log text and output suffix
                // differ.
                byte[,] image_colored_arr = new byte[arr.GetLength(0), arr.GetLength(1)];
                for (int i = 0; i < file_trans_prop.width - 1; i++)
                {
                    for (int j = 0; j < file_trans_prop.height - 1; j++)
                    {
                        image_colored_arr[j, i] = arr[j, i];
                    }
                }
                double[,] hight_array = new double[image_colored_arr.GetLength(0), image_colored_arr.GetLength(1)];

                for (int i = 0; i < hight_array.GetLength(0); i++)
                {
                    for (int j = 0; j < hight_array.GetLength(1); j++)
                    {
                        hight_array[i, j] = image_colored_arr[i, j] * -1;
                    }
                }

                if (file_trans_prop.reversal)
                {
                    hight_array = Algorithms.Negative_Positive_Reversal.Nega_Posi_Reversal(hight_array);
                }

                if (file_trans_prop.tool_diamater_compensation)
                {
                    hight_array = Algorithms.Program.tool_diamater_comp_method(hight_array, file_trans_prop);
                }

                Algorithms.Program.hight_array_to_nc_program(hight_array, file_trans_prop, "_laser_writing_result");

            }


            //放電加工機Uモード
            if (file_trans_prop.U_mode)
            {
                Console.WriteLine("U mode analyzing...");

                byte[,] image_colored_arr = new byte[arr.GetLength(0), arr.GetLength(1)];
                for (int i = 0; i < file_trans_prop.width - 1; i++)
                {
                    for (int j = 0; j < file_trans_prop.height - 1; j++)
                    {
                        image_colored_arr[j, i] = arr[j, i];
                    }
                }

                double[,] hight_array = new double[image_colored_arr.GetLength(0), image_colored_arr.GetLength(1)];


                // Finds the largest copied value, which sets the scale for the depth below.
                byte max_number = 0;
                for (int i = 0; i < image_colored_arr.GetLength(0); i++)
                {
                    for (int j = 0; j < image_colored_arr.GetLength(1); j++)
                    {
                        byte hight = image_colored_arr[i, j];

                        if (max_number < hight) max_number = hight;
                    }
                }

                // Heights scale linearly with pixel value, divided by the largest value so that
                // value sets the deepest cut.
                double convert_ratio = -file_trans_prop.U_mode_depth / max_number;

                for (int i = 0; i < image_colored_arr.GetLength(0); i++)
                {
                    for (int j = 0; j < image_colored_arr.GetLength(1); j++)
                    {
                        // Value 0 stays at height 0.
                        hight_array[i, j] = image_colored_arr[i, j] * convert_ratio;
                    }
                }

                if (file_trans_prop.reversal)
                {
                    hight_array = Algorithms.Negative_Positive_Reversal.Nega_Posi_Reversal(hight_array);
                }

                if (file_trans_prop.tool_diamater_compensation)
                {
                    hight_array = Algorithms.Program.tool_diamater_comp_method(hight_array, file_trans_prop);
                }

                Algorithms.Program.hight_array_to_nc_program(hight_array, file_trans_prop, "_U_result");
            }

            //放電加工機Vモード
            if (file_trans_prop.V_mode)
            {
                Console.WriteLine("V mode analyzing...");

                // Holds, per pixel, the search radius at which a zero pixel was reached.
                int[,] colored_arr = new int[arr.GetLength(0), arr.GetLength(1)];


                int i = 0;

                List<byte[,]> publish_array_list = new List<byte[,]>();

                for (i = 0; i < file_trans_prop.width - 1; i++)
                {
                    Console.WriteLine("V mode analyzing {0} / {1} .", i, (file_trans_prop.width - 1));

                    for (int j = 0; j < file_trans_prop.height - 1; j++)
                    {
                        //diagnosing exist any white point or zero point.

                        bool is_diagnosed = false;
                        // Grows a square window around (i, j) one step per pass until a zero pixel
                        // is found within it or the window covers the whole image.
                        int range_distance = 0;

                        while (!is_diagnosed)
                        {
                            // Window edges are clamped to the image bounds.
                            int x_minus = i - range_distance; if (x_minus < 0) { x_minus = 0; }
                            int y_minus = j - range_distance; if (y_minus < 0) { y_minus = 0; }
                            int x_plus = i + range_distance; if (file_trans_prop.width <= x_plus) { x_plus = file_trans_prop.width - 1; }
                            int y_plus = j + range_distance; if (file_trans_prop.height <= y_plus) { y_plus = file_trans_prop.height - 1; }

                            // Once the clamped window spans the whole image the search stops even
                            // if no zero was seen.
                            if (x_minus==0 && y_minus==0 && x_plus== (file_trans_prop.width - 1) && y_plus==(file_trans_prop.height - 1))
                            {
                                is_diagnosed = true;
                            }

                            // A pixel that is itself 0 stops the search at radius 0 and is never
                            // incremented, so its distance stays 0.
                            if (arr[j, i] == 0)
                            {
                                is_diagnosed = true;
                            }


                            for (int x = x_minus; x <= x_plus; x++)
                            {
                                for (int y = y_minus; y <= y_plus; y++)
                                {
                                    // currnt distance
                                    int current_distance = (int)Math.Sqrt(Math.Pow(x - i, 2) + Math.Pow(y - j, 2));

                                    // Only points whose truncated Euclidean distance is strictly
                                    // below the radius count, so radius 0 checks nothing and
                                    // radius 1 checks only the centre.
                                    if (range_distance > current_distance) {
                                        // if searched point is white or Zero, break
                                        if (arr[y, x] == 0)
                                        {
                                            is_diagnosed = true;
                                            break;
                                        }
                                    }
                                }
                                if (is_diagnosed)
                                {
                                    break;
                                }
                            }
                            // A nonzero pixel also gets one more increment on the pass that stops
                            // the search.
                            if (!is_diagnosed){
                                range_distance++;
                            } else
                            {
                                if (arr[j, i] != 0)
                                {
                                    range_distance++;
                                }
                            }
                            
                        }

                        // Example: a nonzero pixel with a zero neighbour finds nothing at radii 0
                        // and 1, hits the neighbour at radius 2, and stores 3.
                        colored_arr[j, i] = range_distance;
                    }
                }


                // publish tapering array.
                double[,] hight_array = new double[arr.GetLength(0), arr.GetLength(1)];

                // The largest distance sets how many layers are built.
                int depth = colored_arr.Cast<int>().Max();

                // Each layer marks with 1 every pixel whose remaining count is still positive,
                // then decrements it, so a pixel with distance 3 appears in the first three
                // layers.
                for (int publish_depth=0; publish_depth < depth; publish_depth++)
                {
                    Console.WriteLine("V mode publishing {0} / {1} .", publish_depth, depth);

                    byte[,] publish_arr = new byte[arr.GetLength(0), arr.GetLength(1)];
                    for (i = 0; i < file_trans_prop.width - 1; i++)
                    {
                        for (int j = 0; j < file_trans_prop.height - 1; j++)
                        {
                            if (colored_arr[j, i] > 0)
                            {
                                // This consumes colored_arr; after the loop every entry is 0.
                                colored_arr[j, i]--;
                                publish_arr[j, i] = 1;
                            }
                        }
                    }
                    publish_array_list.Add(publish_arr);
                }

                // Summing the layers rebuilds each pixel's distance as a height, e.g. 3 layers
                // give 3.
                foreach (byte[,] publish_arr_item in publish_array_list) {
                    for (int j = 0; j < publish_arr_item.GetLength(0); j++)
                    {
                        for (int k = 0; k < publish_arr_item.GetLength(1); k++)
                        {
                            hight_array[j, k] += publish_arr_item[j, k];
                        }
                    }
                }

                //use brightness of image
                if (!file_trans_prop.monochromatic_mode) {
                    // With gray levels kept, each height is scaled by the pixel value over 255, so
                    // value 0 gives height 0 and 255 keeps it unchanged.
                    for (int j = 0; j < hight_array.GetLength(0); j++)
                    {
                        for (int k = 0; k < hight_array.GetLength(1); k++)
                        {
                            double ratio = ((double)arr[j, k] / 255.0);
                            hight_array[j, k] = hight_array[j, k] * ratio;
                        }
                    }
                }

                // Heights become depths by multiplying by the negated slope ratio.
                double ratio_abs = -file_trans_prop.V_mode_slope_ratio;

                for (int j = 0; j < hight_array.GetLength(0); j++)
                {
                    for (int k = 0; k < hight_array.GetLength(1); k++)
                    {
                        double colored = hight_array[j, k];

                        double ret_p = colored * ratio_abs;
                        // Example: height 3 with slope 0.1 gives -0.3; with max depth 0.2 it is
                        // clamped to -0.2.
                        if (ret_p < -file_trans_prop.V_mode_max_depth)
                        {
                            ret_p = -file_trans_prop.V_mode_max_depth;
                        }

                        hight_array[j, k] = ret_p;
                    }
                }


                // Same order as the other modes: reversal, then compensation, then output.
                if (file_trans_prop.reversal)
                {
                    hight_array = Algorithms.Negative_Positive_Reversal.Nega_Posi_Reversal(hight_array);
                }

                if (file_trans_prop.tool_diamater_compensation)
                {
                    hight_array = Algorithms.Program.tool_diamater_comp_method(hight_array, file_trans_prop);
                }

                Algorithms.Program.hight_array_to_nc_program(hight_array, file_trans_prop, "_V_result");
            }

        }

        /// <summary>
        /// Returns the image encoded by ImageConverter, headers included, not the locked pixel
        /// buffer; Main relies on reading this array from its end.
        /// </summary>
        public static byte[] ImageToByteArray(System.Drawing.Image img)
        {
            System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
            byte[] ret = (byte[])converter.ConvertTo(img, typeof(byte[]));
            return ret;
        }

        //ビットマップの出力
        public static void output_image(String output_path, Algorithms.analyze_props file_trans_prop, int offset, byte[,] output_arr)
        {
            // Draws output_arr as grayscale pixels into a new bitmap of width+offset by height and
            // saves it; output_arr must be at least height by width+offset.
            Color[,] colored_ary = new Color[file_trans_prop.height, file_trans_prop.width + offset];
            Bitmap bt1;
            //書き換える画素情報の用意
            int j;
            for (j = 0; j < file_trans_prop.height; j++)
            {
                for (int k = 0; k < file_trans_prop.width + offset; k++)
                {
                    byte color = output_arr[j, k];
                    Color dot_color = Color.FromArgb(color, color, color);
                    colored_ary[j, k] = dot_color;
                }
            }
            //現行画像を途の新しい大きさで生成
            bt1 = new Bitmap(file_trans_prop.width + offset, file_trans_prop.height);

            //現行画像の各座標の情報に大して1画素ずつ置き換える
            for (j = 0; j < file_trans_prop.height; j++)
            {
                for (int k = 0; k < file_trans_prop.width + offset; k++)
                {
                    // SetPixel takes x then y, so k is the column and j the row.
                    bt1.SetPixel(k, j, colored_ary[j, k]);
                }
            }
            // The file format follows from the extension of output_path when Save is given only a
            // path.
            bt1.Save(output_path);
        }




    }
}
