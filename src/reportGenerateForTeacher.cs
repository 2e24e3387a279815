/*
 * Builds one teacher workbook from a template by filling six report sheets from the SQLite
 * database. doGenerate copies the template to a fixed file name and calls GetGenericInfo first.
 * That method checks that the data hold a single test and caches its date, examinee count and
 * average score in the static generalInfo dictionary, which several sheet methods copy into header
 * cells. Each createreport method then reopens the same file, fills its sheet from a view and
 * writes the whole workbook back. The steps therefore run strictly in order, each building on the
 * file the previous one saved.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using System.IO;
using NPOI.SS.UserModel;

namespace renmeVio.logic
{
    class reportGenerateForTeacher
    {
        /// <summary>
        /// Set only by GetGenericInfo and read through fixed keys. It is null until GetGenericInfo
        /// has finished, so a sheet method run earlier would throw. 全校テスト実施日 and 全校受験者数 are stored
        /// as strings and 全校平均正答数 as a boxed float, matching the casts the sheet methods use.
        /// </summary>
        private static Dictionary<string, object> generalInfo; //全体で利用する基本情報
        /// <summary>
        /// Stored by doGenerate from its argument, so every step of one run advances the same
        /// control.
        /// </summary>
        private static ProgressBar progressBar;

        //全体で利用する基本情報を取得
        private static void GetGenericInfo(string connectionString)
        {
            // Results collect in this local dictionary and are published only at the end. An
            // exception part-way through therefore leaves generalInfo as it was before the call.
            Dictionary<string, object> tmpGeneralInfo = new Dictionary<string, object>();

            //基本情報を取得
            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString))
            {
                dbConnection.Open();

                //入力データが単一のテストかどうか
                using (SQLiteCommand command = new SQLiteCommand("SELECT count(distinct ヘッダID) FROM ヘッダ; ", dbConnection))
                {
                    // Exactly one distinct ヘッダID is required. A count of 0 means nothing to report
                    // and 2 or more means several tests are mixed. Either case stops the run with
                    // a TestLogReportException before any sheet is filled.
                    int headerIdCount = System.Convert.ToInt32(command.ExecuteScalar());

                    if (headerIdCount <= 0)
                    {
                        throw new TestLogReportException("処理対象のデータが存在しません。");
                    }
                    else if (headerIdCount > 1)
                    {
                        throw new TestLogReportException("入力データにおいて、複数の書籍のテストが検出されました。\n入力データは同一のテスト対象書籍にしてください。");
                    }
                }

                // 全校テスト実施日
                using (SQLiteCommand command = new SQLiteCommand("SELECT date(min(配信開始日時), 'unixepoch') 配信開始日時 FROM ヘッダ LIMIT 1;", dbConnection))
                {
                    // min over all ヘッダ rows takes the earliest start time and converts it from
                    // Unix seconds to YYYY-MM-DD text. The aggregate returns one row, so Add runs
                    // once and never meets a duplicate key.
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tmpGeneralInfo.Add("全校テスト実施日", reader["配信開始日時"].ToString());
                        }
                    }
                }

                // 全校受験者数
                using (SQLiteCommand command = new SQLiteCommand("SELECT count(生徒ID) 受験者数 FROM 生徒 where クラスID in (SELECT クラスID FROM ヘッダ) AND ステータス=1 LIMIT 1; ", dbConnection))
                {
                    // Counts only students with ステータス=1 whose class appears in ヘッダ. The count is
                    // stored as text, which is why the sheets cast it back with (string).
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tmpGeneralInfo.Add("全校受験者数", reader["受験者数"].ToString());
                        }
                    }
                }

                // 全校平均得点
                using (SQLiteCommand command = new SQLiteCommand("SELECT COALESCE(AVG(正答数), 0) 全校平均正答数 FROM 生徒 WHERE ステータス=1; ", dbConnection))
                {
                    // Unlike the count above, this average is not limited to classes listed in
                    // ヘッダ, and COALESCE gives 0 when no student matches. The value is boxed as
                    // float, so it must be read back with (float); a (double) cast would throw.
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            tmpGeneralInfo.Add("全校平均正答数", reader.GetFloat(reader.GetOrdinal("全校平均正答数")));
                        }
                    }
                }
            }

            //参照渡し
            generalInfo = tmpGeneralInfo;
        }
        //スコア校内度数分布
        private static void createreport01(string destinationFilePath, string connectionString)
        {
            HSSFWorkbook hssfworkbook;
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Read))
            {
                hssfworkbook = new HSSFWorkbook(file);
            }
            // Each sheet method repeats one cycle: load the workbook from destinationFilePath,
            // fill one sheet, then write it back with FileMode.Create. The named sheet must exist
            // in the template, and header rows 0 to 2 must already contain cell 1.
            ISheet sheet = hssfworkbook.GetSheet("1_スコア校内度数分布");

            //各書き出し
            sheet.GetRow(0).GetCell(1).SetCellValue((string)generalInfo["全校テスト実施日"]);
            sheet.GetRow(1).GetCell(1).SetCellValue((string)generalInfo["全校受験者数"]);
            sheet.GetRow(2).GetCell(1).SetCellValue((float)generalInfo["全校平均正答数"]);

            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString))
            {
                dbConnection.Open();

                // Each score range becomes one row from sheet row 5 down, in the view's order.
                // COALESCE turns a NULL count into 0, so GetInt32 never meets a NULL.
                using (SQLiteCommand command = new SQLiteCommand("SELECT 得点範囲,COALESCE(人数, 0) 人数 FROM VIEW_01校内度数分布;", dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        int rowIdx = 5;

                        while (reader.Read())
                        {
                            IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                            row.CreateCell(0).SetCellValue(reader["得点範囲"].ToString());
                            row.CreateCell(1).SetCellValue(reader.GetInt32(reader.GetOrdinal("人数")));

                            rowIdx++;
                            Application.DoEvents();
                        }
                    }
                }
            }
            //ファイル書き込み
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
            {
                // Overwrites the file with the workbook just filled; the next step reloads it from
                // here.
                hssfworkbook.Write(file, false);
            }
        }

        //文法項目別正答率
        private static void createreport02(string destinationFilePath, string connectionString)
        {
            HSSFWorkbook hssfworkbook;
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Read))
            {
                hssfworkbook = new HSSFWorkbook(file);
            }
            ISheet sheet = hssfworkbook.GetSheet("2_文法項目別正答率");

            //各書き出し
            sheet.GetRow(0).GetCell(1).SetCellValue((string)generalInfo["全校テスト実施日"]);
            sheet.GetRow(1).GetCell(1).SetCellValue((string)generalInfo["全校受験者数"]);
            sheet.GetRow(2).GetCell(1).SetCellValue((float)generalInfo["全校平均正答数"]);

            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString))
            {
                dbConnection.Open();

                // Each 大項目 gets one row from sheet row 5 down, beneath the same three header lines
                // as sheet 1. A NULL school rate becomes 0.
                using (SQLiteCommand command = new SQLiteCommand("SELECT 大項目コード, 大項目名称, 全校得点数, 全校回答数, COALESCE(全校正答率, 0) 全校正答率 FROM VIEW_02項目別正答率_全校;", dbConnection))
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        int rowIdx = 5;
                        while (reader.Read())
                        {
                            IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                            row.CreateCell(0).SetCellValue(reader["大項目名称"].ToString());
                            // Column 2 then gets the same AVERAGE formula on every row. It refers
                            // to the name 正答率_名前, which the template must define for the cell to
                            // evaluate.
                            row.CreateCell(1).SetCellValue(reader.GetFloat(reader.GetOrdinal("全校正答率")));
                            // 平均計算数式入力
                            row.CreateCell(2).SetCellFormula("AVERAGE(正答率_名前)");

                            rowIdx++;
                            Application.DoEvents();
                        }
                    }
                }
            }
            //ファイル書き込み
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
            {
                hssfworkbook.Write(file, false);
            }
        }
        //文法項目別正答率 クラス別
        private static void createreport02ByClass(string destinationFilePath, string connectionString)
        {
            HSSFWorkbook hssfworkbook;
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Read))
            {
                hssfworkbook = new HSSFWorkbook(file);
            }

            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString))
            {
                dbConnection.Open();

                // Classes arrive in order of クラス, and that order decides which class lands on
                // which numbered sheet. readerHeader stays open while each class's detail query
                // runs on the same connection.
                using (SQLiteCommand commandHeader = new SQLiteCommand("select クラスID, クラス from ヘッダ order by クラス", dbConnection))
                using (SQLiteDataReader readerHeader = commandHeader.ExecuteReader())
                {
                    int sheetCount = 0;
                    while (readerHeader.Read())
                    {
                        //テンプレートを展開するシート変更
                        sheetCount++;
                        string classId = readerHeader["クラスID"].ToString();
                        // There is one template sheet per class, numbered in ヘッダ order by クラス: the
                        // first class fills _class01 and the tenth fills _class10. Classes beyond
                        // the template's last sheet get no sheet of their own.
                        ISheet sheet = hssfworkbook.GetSheet("2_文法項目別正答率_class" + sheetCount.ToString("D2")); //例.2_文法項目別正答率_class01
                        // A null sheet means the template has no sheet for this position, so the
                        // loop ends and any later classes are skipped.
                        if (sheet == null)
                        {
                            break;
                        }

                        //文法項目別正答率 クラス別シートを表示
                        int index = hssfworkbook.GetSheetIndex(sheet);
                        // Only sheets that receive a class are set visible; unused class sheets
                        // keep the visibility the template gives them.
                        hssfworkbook.SetSheetHidden(index, SheetState.Visible);

                        //各書き出し
                        sheet.GetRow(0).GetCell(1).SetCellValue(readerHeader["クラス"].ToString()); //クラス名
                        sheet.GetRow(1).GetCell(1).SetCellValue((string)generalInfo["全校テスト実施日"]);
                        sheet.GetRow(2).GetCell(1).SetCellValue((string)generalInfo["全校受験者数"]);
                        sheet.GetRow(3).GetCell(1).SetCellValue((float)generalInfo["全校平均正答数"]);

                        //該当クラスのクラス別正答率
                        using (SQLiteCommand commandClass = new SQLiteCommand("SELECT 大項目コード, 大項目名称, クラス得点数, クラス回答数, COALESCE(クラス正答率, 0) クラス正答率 FROM VIEW_02項目別正答率_クラス別 where クラスID=@classId;", dbConnection))
                        {
                            // Filtering the view by クラスID keeps each sheet to its own class, and a
                            // NULL class rate becomes 0.
                            commandClass.Parameters.AddWithValue("@classId", classId);
                            using (SQLiteDataReader readerClass = commandClass.ExecuteReader())
                            {
                                int rowIdx = 6;
                                while (readerClass.Read())
                                {
                                    IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                                    row.CreateCell(0).SetCellValue(readerClass["大項目名称"].ToString());
                                    // Column 2 gets the same AVERAGE formula over the template
                                    // name 正答率_名前 as the school-wide sheet.
                                    row.CreateCell(1).SetCellValue(readerClass.GetFloat(readerClass.GetOrdinal("クラス正答率")));
                                    // 平均計算数式入力
                                    row.CreateCell(2).SetCellFormula("AVERAGE(正答率_名前)");

                                    rowIdx++;
                                    Application.DoEvents();
                                }
                            }
                        }
                    }
                }
            }
                
            //ファイル書き込み
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write))
            {
                hssfworkbook.Write(file, false);
            }
            Application.DoEvents();
        }

        //文法問題別校内正答率
        private static void createreport03(string destinationFilePath, string connectionString) {
            HSSFWorkbook hssfworkbook;
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Read)){
                hssfworkbook = new HSSFWorkbook(file);
            }
            ISheet sheet = hssfworkbook.GetSheet("3_文法問題別校内正答率");
            // Makes Excel recompute this sheet's formulas when the file is opened, so template
            // formulas that read the written counts show current results. NPOI does not evaluate
            // them itself.
            sheet.ForceFormulaRecalculation = true;

            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString)){
                dbConnection.Open();

                // One row per question from row 1, with row 0 left to the template. Column 2 is
                // skipped, so the template's content there is kept. Columns 3 to 6 take the answer
                // counts for choices 1 to 4.
                using (SQLiteCommand command = new SQLiteCommand("SELECT 問題番号Q2, 問題正答位置, 選択肢別人数1, 選択肢別人数2, 選択肢別人数3, 選択肢別人数4, 大項目名称, 小項目名称, 基本応用ラベル, 解説文 FROM VIEW_03文法問題別正答率_全校;", dbConnection))
                using (SQLiteDataReader reader = command.ExecuteReader()){
                    int rowIdx = 1;
                    while (reader.Read()){
                        IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                        row.CreateCell(0).SetCellValue(reader["問題番号Q2"].ToString());
                        // These GetInt32 calls have no COALESCE, so the view must return numbers
                        // rather than NULL for the correct position and all four counts.
                        row.CreateCell(1).SetCellValue(reader.GetInt32(reader.GetOrdinal("問題正答位置")));
                        row.CreateCell(3).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数1")));
                        row.CreateCell(4).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数2")));
                        row.CreateCell(5).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数3")));
                        row.CreateCell(6).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数4")));
                        row.CreateCell(7).SetCellValue(reader["大項目名称"].ToString());
                        row.CreateCell(8).SetCellValue(reader["小項目名称"].ToString());
                        row.CreateCell(9).SetCellValue(reader["基本応用ラベル"].ToString());
                        row.CreateCell(10).SetCellValue(reader["解説文"].ToString());

                        rowIdx++;
                        Application.DoEvents();
                    }
                }
            }

            //ファイル書き込み
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write)){
                hssfworkbook.Write(file, false);
            }
        }

        //文法問題別クラス正答率
        private static void createreport04(string destinationFilePath, string connectionString) {
            HSSFWorkbook hssfworkbook;
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Read)){
                hssfworkbook = new HSSFWorkbook(file);
            }
            ISheet sheet = hssfworkbook.GetSheet("4_文法問題別クラス正答率");
            // Same recalculation flag as sheet 3, for the same reason.
            sheet.ForceFormulaRecalculation = true;

            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString)){
                dbConnection.Open();

                // Laid out like sheet 3 but shifted one column right by the leading クラス column, so
                // column 3 is skipped and kept from the template. Rows for all classes go into
                // this one sheet in the view's order.
                using (SQLiteCommand command = new SQLiteCommand("SELECT クラス, 問題番号Q2, 問題正答位置, 選択肢別人数1, 選択肢別人数2, 選択肢別人数3, 選択肢別人数4, 大項目名称, 小項目名称, 基本応用ラベル, 解説文 FROM VIEW_03文法問題別正答率_クラス別;", dbConnection))
                using (SQLiteDataReader reader = command.ExecuteReader()){
                    int rowIdx = 1;
                    while (reader.Read()){
                        IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                        row.CreateCell(0).SetCellValue(reader["クラス"].ToString());
                        row.CreateCell(1).SetCellValue(reader["問題番号Q2"].ToString());
                        row.CreateCell(2).SetCellValue(reader.GetInt32(reader.GetOrdinal("問題正答位置")));
                        row.CreateCell(4).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数1")));
                        row.CreateCell(5).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数2")));
                        row.CreateCell(6).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数3")));
                        row.CreateCell(7).SetCellValue(reader.GetInt32(reader.GetOrdinal("選択肢別人数4")));
                        row.CreateCell(8).SetCellValue(reader["大項目名称"].ToString());
                        row.CreateCell(9).SetCellValue(reader["小項目名称"].ToString());
                        row.CreateCell(10).SetCellValue(reader["基本応用ラベル"].ToString());
                        row.CreateCell(11).SetCellValue(reader["解説文"].ToString());

                        rowIdx++;
                        Application.DoEvents();
                    }
                }
            }

            //ファイル書き込み
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write)){
                hssfworkbook.Write(file, false);
            }
        }

        //学籍番号順スコア
        private static void createreport05(string destinationFilePath, string connectionString) {
            HSSFWorkbook hssfworkbook;
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Open, FileAccess.Read)){
                hssfworkbook = new HSSFWorkbook(file);
            }
            ISheet sheet = hssfworkbook.GetSheet("5_学籍番号順スコア");

            //各書き出し
            sheet.GetRow(0).GetCell(1).SetCellValue((string)generalInfo["全校テスト実施日"]);
            sheet.GetRow(1).GetCell(1).SetCellValue((string)generalInfo["全校受験者数"]);
            sheet.GetRow(2).GetCell(1).SetCellValue((float)generalInfo["全校平均正答数"]);

            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString)){
                dbConnection.Open();

                // RANK is computed before the final ORDER BY, so rows are listed by 学籍番号 while 順位
                // still follows 正答数. For example, scores 30, 25, 30 in that order get ranks 1, 3,
                // 1.
                using (SQLiteCommand command = new SQLiteCommand("SELECT 学籍番号, 生徒名, 正答数, 正答率,RANK() OVER (ORDER BY 正答数 DESC) 順位 FROM VIEW_05学籍番号順スコア ORDER BY 学籍番号;", dbConnection))
                using (SQLiteDataReader reader = command.ExecuteReader()){
                    // Rows start at 5, below the three header lines written above.
                    int rowIdx = 5;
                    while (reader.Read()){
                        IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                        row.CreateCell(0).SetCellValue(reader["学籍番号"].ToString());
                        row.CreateCell(1).SetCellValue(reader["生徒名"].ToString());
                        // GetInt32 needs 正答数 to be non-NULL in the view; 順位 from RANK is never
                        // NULL.
                        row.CreateCell(2).SetCellValue(reader.GetInt32(reader.GetOrdinal("正答数")));
                        row.CreateCell(3).SetCellValue(reader.GetInt32(reader.GetOrdinal("順位")));

                        rowIdx++;
                        Application.DoEvents();
                    }
                }
            }

            //ファイル書き込み
            using (FileStream file = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write)){
                hssfworkbook.Write(file, false);
            }
        }

        /// <summary>
        /// The output name is fixed, so a second run into the same folder replaces the earlier
        /// report. File.Copy resolves resource/tc_template.xls against the working directory. If
        /// GetGenericInfo throws, the copied template is left behind unfilled.
        /// </summary>
        public static void doGenerate(ProgressBar pBar, string destinationPath, string connectionString)
        {
            // Value is raised six times, once after each sheet step. Setting Value above Maximum
            // throws, so the caller's Maximum must leave room for all six.
            progressBar = pBar;

            // 出力先ファイルパス
            string path = destinationPath + "/先生向けレポート.xls";

            // ファイルのコピー処理
            File.Copy("resource/tc_template.xls", path, true);

            //基本情報取得を先に処理
            GetGenericInfo(connectionString);

            // スコア校内度数分布
            createreport01(path, connectionString);
            // Each step has saved the file before the bar moves, so the bar only counts finished
            // sheets.
            progressBar.Value++;
            Application.DoEvents();

            // 文法項目別正答率
            createreport02(path, connectionString);
            progressBar.Value++;
            Application.DoEvents();

            // 文法項目別正答率 クラス別
            createreport02ByClass(path, connectionString);
            // The class sheets are filled on the file already holding sheets 1 and 2, since each
            // step reloads what the previous one saved.
            progressBar.Value++;
            Application.DoEvents();

            // 文法問題別校内正答率
            createreport03(path, connectionString);
            progressBar.Value++;
            Application.DoEvents();

            // 文法問題別クラス正答率
            createreport04(path, connectionString);
            progressBar.Value++;
            Application.DoEvents();

            // 学籍番号順スコア
            createreport05(path, connectionString);
            progressBar.Value++;
            Application.DoEvents();
        }
    }
}
