namespace renmeVio
{
    partial class MainForm
    {
        /// <summary>必要なデザイナー変数です。</summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>使用中のリソースをすべてクリーンアップします。</summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.labelCsvFolder = new System.Windows.Forms.Label();
            this.textBoxCsvFolder = new System.Windows.Forms.TextBox();
            this.buttonCsvFolder = new System.Windows.Forms.Button();
            this.labelOutputFolder = new System.Windows.Forms.Label();
            this.textBoxOutputFolder = new System.Windows.Forms.TextBox();
            this.buttonOutputFolder = new System.Windows.Forms.Button();
            this.buttonCreateReport = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // labelCsvFolder
            // 
            this.labelCsvFolder.AutoSize = true;
            this.labelCsvFolder.Location = new System.Drawing.Point(12, 15);
            this.labelCsvFolder.Name = "labelCsvFolder";
            this.labelCsvFolder.Size = new System.Drawing.Size(77, 12);
            this.labelCsvFolder.TabIndex = 0;
            this.labelCsvFolder.Text = "CSVフォルダ";
            // 
            // textBoxCsvFolder
            // 
            this.textBoxCsvFolder.Location = new System.Drawing.Point(110, 12);
            this.textBoxCsvFolder.Name = "textBoxCsvFolder";
            this.textBoxCsvFolder.Size = new System.Drawing.Size(300, 19);
            this.textBoxCsvFolder.TabIndex = 1;
            // 
            // buttonCsvFolder
            // 
            this.buttonCsvFolder.Location = new System.Drawing.Point(420, 10);
            this.buttonCsvFolder.Name = "buttonCsvFolder";
            this.buttonCsvFolder.Size = new System.Drawing.Size(75, 23);
            this.buttonCsvFolder.TabIndex = 2;
            this.buttonCsvFolder.Text = "参照";
            this.buttonCsvFolder.UseVisualStyleBackColor = true;
            this.buttonCsvFolder.Click += new System.EventHandler(this.buttonCsvFolder_Click);
            // 
            // labelOutputFolder
            // 
            this.labelOutputFolder.AutoSize = true;
            this.labelOutputFolder.Location = new System.Drawing.Point(12, 49);
            this.labelOutputFolder.Name = "labelOutputFolder";
            this.labelOutputFolder.Size = new System.Drawing.Size(77, 12);
            this.labelOutputFolder.TabIndex = 3;
            this.labelOutputFolder.Text = "出力先フォルダ";
            // 
            // textBoxOutputFolder
            // 
            this.textBoxOutputFolder.Location = new System.Drawing.Point(110, 46);
            this.textBoxOutputFolder.Name = "textBoxOutputFolder";
            this.textBoxOutputFolder.Size = new System.Drawing.Size(300, 19);
            this.textBoxOutputFolder.TabIndex = 4;
            // 
            // buttonOutputFolder
            // 
            this.buttonOutputFolder.Location = new System.Drawing.Point(420, 44);
            this.buttonOutputFolder.Name = "buttonOutputFolder";
            this.buttonOutputFolder.Size = new System.Drawing.Size(75, 23);
            this.buttonOutputFolder.TabIndex = 5;
            this.buttonOutputFolder.Text = "参照";
            this.buttonOutputFolder.UseVisualStyleBackColor = true;
            this.buttonOutputFolder.Click += new System.EventHandler(this.buttonOutputFolder_Click);
            // 
            // buttonCreateReport
            // 
            this.buttonCreateReport.Location = new System.Drawing.Point(12, 82);
            this.buttonCreateReport.Name = "buttonCreateReport";
            this.buttonCreateReport.Size = new System.Drawing.Size(483, 30);
            this.buttonCreateReport.TabIndex = 6;
            this.buttonCreateReport.Text = "レポート作成";
            this.buttonCreateReport.UseVisualStyleBackColor = true;
            this.buttonCreateReport.Click += new System.EventHandler(this.buttonCreateReport_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 124);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(483, 23);
            this.progressBar.TabIndex = 7;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(507, 161);
            this.Controls.Add(this.labelCsvFolder);
            this.Controls.Add(this.textBoxCsvFolder);
            this.Controls.Add(this.buttonCsvFolder);
            this.Controls.Add(this.labelOutputFolder);
            this.Controls.Add(this.textBoxOutputFolder);
            this.Controls.Add(this.buttonOutputFolder);
            this.Controls.Add(this.buttonCreateReport);
            this.Controls.Add(this.progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "renmeVio";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelCsvFolder;
        internal System.Windows.Forms.TextBox textBoxCsvFolder;
        private System.Windows.Forms.Button buttonCsvFolder;
        private System.Windows.Forms.Label labelOutputFolder;
        internal System.Windows.Forms.TextBox textBoxOutputFolder;
        private System.Windows.Forms.Button buttonOutputFolder;
        private System.Windows.Forms.Button buttonCreateReport;
        internal System.Windows.Forms.ProgressBar progressBar;
    }
}
