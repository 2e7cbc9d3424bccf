namespace Piattaforma
{
    partial class modbusDevice
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        protected System.ComponentModel.BackgroundWorker backgroundWorker1;
        protected System.ComponentModel.BackgroundWorker FileWorker;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.FileWorker = new System.ComponentModel.BackgroundWorker();
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            // 
            // FileWorker
            // 
            this.FileWorker.WorkerReportsProgress = true;
            this.FileWorker.WorkerSupportsCancellation = true;
            this.FileWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.FileWorker_DoWork);
            this.FileWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.FileWorker_ProgressChanged);
        }
        #endregion
    }
}
