namespace DBConvert
{
    /// <summary>
    /// Splash shown while the indexes and prep commands are written after the copy.
    /// </summary>
    public class frmUpdatingIndex : frmLoading
    {
        public frmUpdatingIndex() : base("Updating index, please wait...") { }
    }
}
