namespace garriRix
{
    partial class GarriRix
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.CanPauseAndContinue = true;
            this.ServiceName = "tiger service";
        }
    }
}
