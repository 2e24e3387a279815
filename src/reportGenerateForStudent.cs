/*
 * Writes one Excel score report per student with ステータス=1 by copying a template workbook and
 * filling it from the SQLite database. doGenerate opens one connection and walks the student list.
 * For each student it runs four queries for the school and class averages and ranks, then reads
 * that student's wrong answers and per-category graph data. Each report is loaded from its fresh
 * copy, filled on the 成績表 and data sheets, and written back to the same path. The progress bar's
 * Maximum and Value each move once per student, and Application.DoEvents keeps the form responsive
 * through the loop.
 */
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using System.IO;
using NPOI.SS.UserModel;

namespace renmeVio.logic
{
    class reportGenerateForStudent
    {
        /// <summary>
        /// Must be called on the thread that owns progressBar, because it changes the control
        /// directly. destinationPath must be an existing folder, and a report already there under
        /// the same name is overwritten. Every query shares the one connection opened here, and the
        /// student reader stays open while the nested commands run.
        /// </summary>
        public static void doGenerate(ProgressBar progressBar, string destinationPath, string connectionString)
        {
            using (SQLiteConnection dbConnection = new SQLiteConnection(connectionString))
            {
                dbConnection.Open();
                //対象の生徒一覧を取得
                using (SQLiteCommand commandStudentList = new SQLiteCommand(@"
                    select
                    s.生徒ID
                    ,s.生徒コード
                    ,s.学籍番号
                    ,s.生徒名
                    ,COALESCE(s.正答率, 0) 正答率
                    ,h.テスト名
                    ,s.クラスID
                    ,date(h.配信開始日時, 'unixepoch') 配信開始日時
                    from
                    生徒 s
                    LEFT JOIN ヘッダ h ON h.クラスID=s.クラスID
                    WHERE s.ステータス=1
                    ;
                    ", dbConnection))
                using (SQLiteDataReader readerStudentList = commandStudentList.ExecuteReader())
                {
                    // Because of the LEFT JOIN, a student whose class has no ヘッダ row still gets a
                    // report, with empty テスト名 and 配信開始日時, since DBNull.ToString() gives an empty
                    // string. A class with several ヘッダ rows returns its students once per row, and
                    // each pass rewrites the same file. Maximum grows before a student's work and
                    // Value after it, so Value stays within range.
                    while (readerStudentList.Read())
                    {
                        //プログレスバー更新
                        progressBar.Maximum++;

                        //全校正答率 学年平均正答率
                        float f_全校正答率 = 0;
                        // This average covers every student with ステータス=1 and does not depend on
                        // the current row, so each pass gets the same value. COALESCE turns the
                        // NULL of an empty set into 0, so GetFloat always reads a number.
                        using (SQLiteCommand commandGenericInfo = new SQLiteCommand("select COALESCE(avg(正答率), 0) 学年平均正答率 from 生徒 where ステータス=1;", dbConnection))
                        using (SQLiteDataReader readerGenericInfo = commandGenericInfo.ExecuteReader())
                        {
                            // An aggregate without GROUP BY returns exactly one row, so this loop
                            // body runs once.
                            while (readerGenericInfo.Read())
                            {
                                f_全校正答率 = readerGenericInfo.GetFloat(readerGenericInfo.GetOrdinal("学年平均正答率"));
                            }
                        }

                        //クラス正答率 クラス平均正答率
                        float f_クラス正答率 = 0;
                        string classId = readerStudentList["クラスID"].ToString();
                        // avg skips NULL rates: classmates with 80, 60 and NULL give (80+60)/2 =
                        // 70. A class with no matching students gives 0.
                        using (SQLiteCommand commandGenericInfo = new SQLiteCommand("select COALESCE(avg(正答率), 0) クラス平均正答率 from 生徒 where ステータス=1 and クラスID=@classId;", dbConnection))
                        {
                            commandGenericInfo.Parameters.AddWithValue("@classId", classId);
                            using (SQLiteDataReader readerGenericInfo = commandGenericInfo.ExecuteReader())
                            {
                                while (readerGenericInfo.Read())
                                {
                                    f_クラス正答率 = readerGenericInfo.GetFloat(readerGenericInfo.GetOrdinal("クラス平均正答率"));
                                }
                            }
                        }

                        //全校順位 学年順位
                        int i_全校順位 = 0;
                        string studentId = readerStudentList["生徒ID"].ToString();
                        // RANK gives equal 正答率 the same place, e.g. 80, 80, 70 rank 1, 1, 3. Only
                        // submitted students are ranked, as in the averages above. If no row
                        // matches the student, i_全校順位 stays 0.
                        using (SQLiteCommand commandGenericInfo = new SQLiteCommand("select 生徒ID,順位 from (select 生徒ID,RANK() OVER (ORDER BY 正答率 DESC) 順位 from 生徒 where ステータス=1) where 生徒ID=@studentId;", dbConnection))
                        {
                            commandGenericInfo.Parameters.AddWithValue("@studentId", studentId);
                            using (SQLiteDataReader readerGenericInfo = commandGenericInfo.ExecuteReader())
                            {
                                while (readerGenericInfo.Read())
                                {
                                    i_全校順位 = readerGenericInfo.GetInt32(readerGenericInfo.GetOrdinal("順位"));
                                }
                            }
                        }

                        //クラス順位 クラス順位
                        int i_クラス順位 = 0;
                        studentId = readerStudentList["生徒ID"].ToString();
                        // Filtering by status and class inside the subquery makes the rank count
                        // only submitted classmates. If no row matches, i_クラス順位 stays 0.
                        using (SQLiteCommand commandGenericInfo = new SQLiteCommand("select 生徒ID,順位 from (select 生徒ID,RANK() OVER (ORDER BY 正答率 DESC) 順位 from 生徒 where ステータス=1 and クラスID=@classId) where 生徒ID=@studentId;", dbConnection))
                        {
                            commandGenericInfo.Parameters.AddWithValue("@classId", classId);
                            commandGenericInfo.Parameters.AddWithValue("@studentId", studentId);
                            using (SQLiteDataReader readerGenericInfo = commandGenericInfo.ExecuteReader())
                            {
                                while (readerGenericInfo.Read())
                                {
                                    i_クラス順位 = readerGenericInfo.GetInt32(readerGenericInfo.GetOrdinal("順位"));
                                }
                            }
                        }

                        // 出力先ファイルパス
                        string 生徒コード = readerStudentList["生徒コード"].ToString();
                        string 学籍番号 = readerStudentList["学籍番号"].ToString();
                        // Example: 生徒コード S01 and 学籍番号 1203 give destinationPath/S01_1203_S01.xls.
                        // The File.Copy below resolves resource/st_template.xls against the
                        // working directory and replaces any earlier file at that path.
                        string path = destinationPath + "/" + 生徒コード + "_" + 学籍番号 + "_" + 生徒コード + ".xls";

                        // ファイルのコピー処理
                        File.Copy("resource/st_template.xls", path, true);

                        //対象の生徒向けシートを開く
                        HSSFWorkbook hssfworkbook;
                        // The workbook is read fully into memory and this stream is closed before
                        // anything is written. That lets the same path be truncated with
                        // FileMode.Create and rewritten at the end.
                        using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
                        {
                            hssfworkbook = new HSSFWorkbook(file);
                        }

                        //成績表シート取得
                        ISheet sheet = hssfworkbook.GetSheet("成績表");

                        //データ取得して書き込み
                        sheet.GetRow(0).GetCell(2).SetCellValue(readerStudentList["配信開始日時"].ToString());
                        // The 成績表 template must already hold rows 0 to 4 with cells 2 and 5.
                        // GetRow and GetCell return null for missing ones, and these chained calls
                        // would then throw.
                        sheet.GetRow(0).GetCell(5).SetCellValue(readerStudentList["テスト名"].ToString());
                        sheet.GetRow(1).GetCell(2).SetCellValue(readerStudentList["学籍番号"].ToString());
                        sheet.GetRow(1).GetCell(5).SetCellValue(readerStudentList["生徒名"].ToString());
                        // 正答率 was COALESCEd to 0 in the student query, so GetFloat never reads
                        // NULL here.
                        sheet.GetRow(2).GetCell(2).SetCellValue(readerStudentList.GetFloat(readerStudentList.GetOrdinal("正答率")));
                        sheet.GetRow(3).GetCell(2).SetCellValue(f_全校正答率);
                        // A rank of 0 is written when the rank query found no row for this
                        // student.
                        sheet.GetRow(3).GetCell(5).SetCellValue(i_全校順位);
                        sheet.GetRow(4).GetCell(2).SetCellValue(f_クラス正答率);
                        sheet.GetRow(4).GetCell(5).SetCellValue(i_クラス順位);

                        studentId = readerStudentList["生徒ID"].ToString();
                        // 採点=0 picks the questions this student got wrong. There is no ORDER BY,
                        // so rows come in the view's order.
                        using (SQLiteCommand commandWrongAnswers = new SQLiteCommand("SELECT 生徒ID, 問題番号Q2, 解答選択肢位置, 採点, 大項目名称, 小項目名称, 基本応用ラベル, 解説文 FROM VIEW_07生徒向け成績表 WHERE 生徒ID = @studentId AND 採点=0", dbConnection))
                        {
                            commandWrongAnswers.Parameters.AddWithValue("@studentId", studentId);
                            using (SQLiteDataReader readerWrongAnswers = commandWrongAnswers.ExecuteReader())
                            {
                                // Wrong answers start at zero-based row 27, which is row 28 in
                                // Excel, and take one row each. A template row is reused when
                                // present, and CreateCell replaces any cell already in columns 1
                                // to 5.
                                int rowIdx = 27;
                                while (readerWrongAnswers.Read())
                                {
                                    IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                                    row.CreateCell(1).SetCellValue(readerWrongAnswers["問題番号Q2"].ToString());
                                    row.CreateCell(2).SetCellValue(readerWrongAnswers["大項目名称"].ToString());
                                    row.CreateCell(3).SetCellValue(readerWrongAnswers["小項目名称"].ToString());
                                    row.CreateCell(4).SetCellValue(readerWrongAnswers["基本応用ラベル"].ToString());
                                    row.CreateCell(5).SetCellValue(readerWrongAnswers["解説文"].ToString());

                                    rowIdx++;
                                    Application.DoEvents();
                                }
                            }
                        }

                        //dataシートも取得
                        sheet = hssfworkbook.GetSheet("data");

                        // The data sheet gets one row per 大項目名称 from row 1 on, with the student's
                        // rate in column 1 and the school rate in column 2. COALESCE turns NULL
                        // rates into 0 so GetFloat can read them.
                        using (SQLiteCommand command = new SQLiteCommand("SELECT 生徒ID, 大項目名称, COALESCE(正答率, 0) 正答率, COALESCE(全校正答率, 0) 全校正答率 FROM VIEW_07生徒向け成績表_グラフデータ WHERE 生徒ID = @studentId", dbConnection))
                        {
                            // studentId still holds this student's id from the wrong-answer query.
                            command.Parameters.AddWithValue("@studentId", studentId);
                            using (SQLiteDataReader reader = command.ExecuteReader())
                            {
                                int rowIdx = 1;
                                while (reader.Read())
                                {
                                    IRow row = sheet.GetRow(rowIdx) ?? sheet.CreateRow(rowIdx);
                                    row.CreateCell(0).SetCellValue(reader["大項目名称"].ToString());
                                    row.CreateCell(1).SetCellValue(reader.GetFloat(reader.GetOrdinal("正答率")));
                                    row.CreateCell(2).SetCellValue(reader.GetFloat(reader.GetOrdinal("全校正答率")));

                                    rowIdx++;
                                    Application.DoEvents();
                                }
                            }
                        }

                        //ファイル書き込み
                        using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            // Saves the filled workbook over the copied template; FileMode.Create
                            // truncates the file first.
                            hssfworkbook.Write(file, false);
                        }

                        progressBar.Value++;
                        Application.DoEvents();
                    }
                }
            }
        }
    }
}
