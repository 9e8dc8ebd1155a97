/*
 * Reads the command line into an analyze_props by reflection and hands it to
 * BMPNC_Converter.Program.Main. The two other public methods work on height arrays indexed [row,
 * column], using the ratio and settings that Main fills in. One lifts each pixel to the highest
 * height within a tool-radius disk around it. The other writes the array as a row-by-row G-code
 * raster next to the input bitmap.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Algorithms
{
    public class Program
    {
        // 起動: 最初の引数がビットマップ, 続く --<フィールド名> がその設定 (bool は true, 他は次の引数の値)
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: BMPNC_Converter.exe <bitmap> [--<option> [value]]...");
                return;
            }

            analyze_props file_trans_prop = new analyze_props();
            file_trans_prop.analize_file_path = args[0];
            for (int i = 1; i < args.Length; i++)
            {
                // Only --<name>, where the name matches a public analyze_props field with its
                // case, is an option; anything else stops the run before any conversion.
                FieldInfo field = args[i].StartsWith("--") ? typeof(analyze_props).GetField(args[i].Substring(2)) : null;
                if (field == null)
                {
                    Console.WriteLine("unknown option: " + args[i]);
                    return;
                }

                if (field.FieldType == typeof(bool))
                {
                    field.SetValue(file_trans_prop, true);
                }
                else
                {
                    i++;
                    // Every other field takes the next argument as its value, parsed with the
                    // invariant culture so 0.5 means one half whatever the machine's locale.
                    field.SetValue(file_trans_prop, Convert.ChangeType(args[i], field.FieldType, CultureInfo.InvariantCulture));
                }
            }

            BMPNC_Converter.Program.Main(file_trans_prop);
        }

        // 工具径補正: 平らな工具の先端は, その足元 (半径 r ピクセル以内) で最も高い所に乗る
        public static double[,] tool_diamater_comp_method(double[,] hight_array, analyze_props file_trans_prop)
        {
            // Tool radius in pixels: a 3 mm tool at 1 mm a pixel gives r = 1.5 and a search square
            // of r_pixcel = 1 each way. The disk test below then admits all eight neighbours,
            // since a diagonal's squared distance 2 is at most 2.25.
            double r = file_trans_prop.tool_diamater / 2 / file_trans_prop.pixel_to_abslute_length_ratio;
            int r_pixcel = (int)r;
            int rows = hight_array.GetLength(0);
            int columns = hight_array.GetLength(1);

            double[,] comp_array = new double[rows, columns];
            for (int j = 0; j < rows; j++)
            {
                for (int k = 0; k < columns; k++)
                {
                    double max_hight = hight_array[j, k];
                    for (int y = Math.Max(0, j - r_pixcel); y <= Math.Min(rows - 1, j + r_pixcel); y++)
                    {
                        for (int x = Math.Max(0, k - r_pixcel); x <= Math.Min(columns - 1, k + r_pixcel); x++)
                        {
                            if ((y - j) * (y - j) + (x - k) * (x - k) <= r * r && max_hight < hight_array[y, x])
                            {
                                max_hight = hight_array[y, x];
                            }
                        }
                    }
                    // Results go to a new array, so a raised pixel never feeds its neighbours'
                    // maxima and the input stays unchanged.
                    comp_array[j, k] = max_hight;
                }
            }
            return comp_array;
        }

        // NCプログラムの出力: 行ごとのラスタ走査
        public static void hight_array_to_nc_program(double[,] hight_array, analyze_props file_trans_prop, string suffix)
        {
            string nc_file_path = Path.Combine(Path.GetDirectoryName(file_trans_prop.analize_file_path), file_trans_prop.file_name + suffix + ".nc");
            double ratio = file_trans_prop.pixel_to_abslute_length_ratio;
            string safe_height_line = "G00 Z" + mm(file_trans_prop.safe_height);

            StringBuilder nc_program = new StringBuilder();
            nc_program.AppendLine("G90 G21 F" + mm(file_trans_prop.feed_rate));
            nc_program.AppendLine(safe_height_line);
            for (int j = 0; j < hight_array.GetLength(0); j++)
            {
                string y = mm(j * ratio);
                // Each row starts with a rapid move to X0 at that row's Y, made after the previous
                // retract to the safe height.
                nc_program.AppendLine("G00 X0.000 Y" + y);
                for (int k = 0; k < hight_array.GetLength(1); k++)
                {
                    nc_program.AppendLine("G01 X" + mm(k * ratio) + " Y" + y + " Z" + mm(hight_array[j, k]));
                }
                nc_program.AppendLine(safe_height_line);
            }
            nc_program.AppendLine("M30");

            File.WriteAllText(nc_file_path, nc_program.ToString());
            Console.WriteLine(nc_file_path);
        }

        static string mm(double value)
        {
            // Three decimals with a dot in any locale: 1.5 becomes 1.500.
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }
    }
}
