/*
 * Splits one CSV line into fields in a single left-to-right pass, using one flag for being inside
 * quotes. Outside quotes, a comma ends the field and a quote opens quoting; inside quotes, every
 * character except a quote is kept.
 */
using System.Collections.Generic;
using System.Text;

namespace renmeVio.logic
{
    class CsvLineParser
    {
        /// <summary>CSVの1行を項目ごとに分割する</summary>
        /// <param name="line">CSVの1行</param>
        /// <returns>項目のリスト。ダブルクォート内のカンマは区切りとせず、""は"1文字とする</returns>
        public static List<string> MakeArrayFromCsvLine(string line)
        {
            List<string> result = new List<string>();
            StringBuilder field = new StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c != '"')
                    {
                        field.Append(c);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        // クォート内の""は"として扱う
                        field.Append('"');
                        // Skipping the second quote of the pair stops the next pass from reading
                        // it as a closing quote.
                        i++;
                    }
                    else
                    {
                        // A lone quote only ends quoting, and any text after it joins the same
                        // field, so a"b"c yields abc. A quote that is never closed keeps the rest
                        // of the line, commas included, in one field.
                        inQuotes = false;
                    }
                }
                else if (c == '"')
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    result.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
            }
            // 最後の項目（末尾のカンマの後は空文字）
            result.Add(field.ToString());

            return result;
        }
    }
}
