/*
 * Mirrors every height within the array's own range, h' = max + min - h, so the deepest and
 * highest values swap and the range is kept.
 */
namespace Algorithms
{
    public class Negative_Positive_Reversal
    {
        // 正負反転: 最も深い所が残り, 残っていた所が最も深くなる. 高さの範囲は変えない
        public static double[,] Nega_Posi_Reversal(double[,] hight_array)
        {
            // Starts from the opposite extremes so the first element sets both.
            double max_hight = double.MinValue;
            double min_hight = double.MaxValue;
            foreach (double hight in hight_array)
            {
                if (max_hight < hight) max_hight = hight;
                if (min_hight > hight) min_hight = hight;
            }

            double[,] reversed_array = new double[hight_array.GetLength(0), hight_array.GetLength(1)];
            for (int j = 0; j < hight_array.GetLength(0); j++)
            {
                for (int k = 0; k < hight_array.GetLength(1); k++)
                {
                    // With heights 0 and -255, 0 becomes -255 and -255 becomes 0.
                    reversed_array[j, k] = max_hight + min_hight - hight_array[j, k];
                }
            }
            return reversed_array;
        }
    }
}
