/*
 * Holds conversion settings and bitmap facts as public fields; Program.Main sets any of them by
 * name from --<field> arguments, so renaming a field renames its option.
 */
namespace Algorithms
{
    // 変換の設定と解析中のビットマップの情報
    public class analyze_props
    {
        public string file_name;
        public string analize_file_path;

        public int one_pixcel_bit;
        public int one_pixcel_byte;
        public int stride;
        public int width;
        public int height;

        public double pixel_to_abslute_length_ratio;
        public double width_length_mm;
        public double U_mode_depth;
        public double V_mode_slope_ratio;
        public double V_mode_max_depth;
        public double tool_diamater;
        /// <summary>
        /// Defaults used when not given: they show up as F100.000 and G00 Z1.000 in the program.
        /// </summary>
        public double feed_rate = 100;
        public double safe_height = 1;

        public bool monochromatic_mode;
        public bool laser_pointing_mode;
        public bool laser_writing_mode;
        public bool U_mode;
        public bool V_mode;
        public bool reversal;
        public bool tool_diamater_compensation;
    }
}
