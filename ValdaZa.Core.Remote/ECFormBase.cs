/*
 * Serves as a Windows Forms base form that also offers static file and text helpers. FileLoad
 * reads a whole file and returns its bytes compressed with vCompress. FileSave takes such
 * compressed bytes, decompresses them and writes them to disk, so it is the counterpart of
 * FileLoad. TextEncrypt and TextDecrypt wrap vEncryptMAC and vDecryptMAC, showing any exception in
 * a message box and returning an empty string instead.
 */
using System;
using System.IO;
using System.Windows.Forms;
using ValdaZa.Core.Framework;

namespace ValdaZa.Core.Remote
{
    public partial class ECFormBase : Form
    {
        public ECFormBase()
        {
            InitializeComponent();
        }

        #region File Action

        #region FileLoad(파일을 압축해서 로드)

        public static byte[] FileLoad(string filepath)
        {
            var fs = new FileStream(filepath, FileMode.Open, FileAccess.Read);
            var br = new BinaryReader(fs);
            // Reads the file's full length in one call, so the whole file is held in memory before
            // compression.
            var retbytes = br.ReadBytes((Int32)fs.Length);
            br.Close();
            fs.Close();

            return retbytes.vCompress();
        }
        #endregion

        #region FileSave(압축된 파일을 원본 파일로 저장)

        public static Boolean FileSave(string filepath, byte[] filedata)
        {
            var rslt = false;
            try
            {
                string dirPath = Path.GetDirectoryName(filepath);
                // A bare file name has no folder part: it is written in the current folder.
                if (!string.IsNullOrEmpty(dirPath) && !Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }


                //파일이 존재할 경우
                bool existed = File.Exists(filepath);
                // Any attribute set other than exactly Normal, such as ReadOnly or Archive, is
                // reset so that the write below is not refused.
                if (existed && File.GetAttributes(filepath) != FileAttributes.Normal)
                {
                    File.SetAttributes(filepath, FileAttributes.Normal);//리드온리속성제거
                }

                // The time is read before the write so that an existing file keeps its creation
                // time; it is restored only when the file existed.
                DateTime dt = File.GetCreationTime(filepath);
                File.WriteAllBytes(filepath, filedata.vDecompress());
                if (existed)
                {
                    File.SetCreationTime(filepath, dt);//파일 작성일
                }

                
                rslt = true;
            }
            catch (Exception mye)
            {
                throw mye;
            }

            return rslt;
        }
        #endregion

        #endregion


        #region TextEncrypt(텍스트를 암호화)

        public static string TextEncrypt(string message)
        {
            try
            {
                return message.vEncryptMAC();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return string.Empty;
            }        
        }
        #endregion

        #region TextDecrypt(텍스트를 복화화)
        
        public static string TextDecrypt(string message)
        {
            try
            {
                // Only the first element of the array returned by vDecryptMAC is used.
                return message.vDecryptMAC(ErrDisplayType.NONE)[0];
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message);
                return string.Empty;
            }        
        }
        #endregion
    }
}
