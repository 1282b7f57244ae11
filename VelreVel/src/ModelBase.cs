/*
 * Gives the FTP models XML load and save of a session object to a file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Dart.Ftp;


namespace VelreVel
{
    [Serializable]
    public class ModelBase
    {
        /// <summary>
        /// Throws if the file is missing or its XML does not match T; the callers catch this.
        /// </summary>
        protected T DeserializeSession<T>(string file) where T : class
        {
            using (FileStream stream = new FileStream(file, FileMode.Open))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                return serializer.Deserialize(stream) as T;
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file; every error is swallowed, so a failed save
        /// is silent.
        /// </summary>
        protected static void SerializeSession<T>(T session, string file)
        {
            try
            {
                using (FileStream stream = new FileStream(file, FileMode.Create))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(stream, session);
                }
            }
            catch (Exception )
            {
            }
        }

        protected void SetSecurityDelegates(ClientSecurity security)
        {
            
        }


        public void ShowErrorMessage(Exception ex)
        {
            // Follows InnerException links to the innermost exception.
            while (ex.InnerException != null)
                ex = ex.InnerException;
        }
    }
}
