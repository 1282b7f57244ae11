namespace RBCore
{
    /// <summary>   CATALOG.EncryptMethod under the names Decrypt_File uses (see GarleVik.EncryptionMethod). </summary>
    public enum EncryptionMethod : int { EM0 = 0, EMUC = 1, MYENC = 9, MYENC2 = 10 }
}
