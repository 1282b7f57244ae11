namespace ScanLibrary
{
    class constants
    {
        /// <summary>
        /// backup has been prepared
        /// </summary>
        public const int RBS_PREPARED = 4;
        
    }
}
