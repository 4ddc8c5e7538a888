namespace GARLAVIK
{
    partial class GlOkno
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.prikazPodatkov = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.prikazPodatkov)).BeginInit();
            this.SuspendLayout();
            // 
            // prikazPodatkov
            // 
            this.prikazPodatkov.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.prikazPodatkov.Location = new System.Drawing.Point(12, 100);
            this.prikazPodatkov.Name = "prikazPodatkov";
            this.prikazPodatkov.Size = new System.Drawing.Size(776, 338);
            this.prikazPodatkov.TabIndex = 0;
            this.prikazPodatkov.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.prikazPodatkov_CellContentClick);
            // 
            // GlOkno
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.prikazPodatkov);
            this.Name = "GlOkno";
            this.Text = "Prikazovalnik Filmov";
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.prikazPodatkov)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView prikazPodatkov;
    }
}
