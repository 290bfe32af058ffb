/*
 * Adds, reads and strips the special file extensions that mark a file as encrypted, compressed or
 * both, and converts files between plain and marked forms. ZipEncryptFile and UnzipUnencryptFile
 * are the two entry points. Each checks the source's extension, derives the target name by adding
 * or removing an extension, deletes any old target, and then picks compression,
 * RijndaelStream.ProcessFiles or a plain copy from the options. Afterwards each copies the
 * source's most recent timestamp onto the target.
 */
using System;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

using GWUtilities.Encryption;

namespace zenc
{
    public static class ZipEncrypter
    {
        /// <summary>
        /// The extensions are compared with lowercased file names, so these values must stay
        /// lowercase to match.
        /// </summary>
        public static readonly string EncryptedExtension = ".zenc";
        public static readonly string ZippedExtension = ".zpenc";
        public static readonly string ZippedEncryptedExtension = ".zpzenc";

        /// <summary>
        /// ZippedEncrypted is Encrypted | Zipped, so a bit test for either Encrypted or Zipped also
        /// succeeds for it.
        /// </summary>
        [Flags]
        public enum EOptions { None = 0, Encrypted = 1, Zipped = 2, ZippedEncrypted = 3 };
        public static readonly DateTime DateVoid = new DateTime(1900, 1, 1); // should be earliest of any date

        /// <summary>
        /// Only the four declared values are accepted; a cast such as (EOptions)4 throws. None
        /// gives null, which AddSpecialExtension reads as nothing to append.
        /// </summary>
        public static string SpecialExtension(EOptions fopt)
        {
            string sExtension;

            if (fopt == EOptions.None)
                sExtension = null;
            else if (fopt == EOptions.Encrypted)
                sExtension = EncryptedExtension;
            else if (fopt == EOptions.Zipped)
                sExtension = ZippedExtension;
            else if (fopt == EOptions.ZippedEncrypted)
                sExtension = ZippedEncryptedExtension;
            else
                throw new ApplicationException("SpecialExtension: unknown options combination");

            return sExtension;
        }

        /// <summary>
        /// Path.GetExtension takes only the last dotted part, so "report.txt.ZPZENC" gives
        /// ".zpzenc" and then ZippedEncrypted. A missing or other extension gives None.
        /// </summary>
        public static EOptions ExtensionOptions(string sFileName)
        {
            string sExtension = Path.GetExtension(sFileName.ToLower());
            EOptions fopt = EOptions.None;

            if (sExtension == EncryptedExtension)
                fopt = EOptions.Encrypted;
            else if (sExtension == ZippedExtension)
                fopt = EOptions.Zipped;
            else if (sExtension == ZippedEncryptedExtension)
                fopt = EOptions.ZippedEncrypted;

            return fopt;
        }

        public static bool HasSpecialExtension(string sFileName)
        {
            return (ExtensionOptions(sFileName) != EOptions.None);
        }

        /// <summary>
        /// Because of the flag layout, a ".zpzenc" name makes both IsEncrypted and IsZipped true.
        /// IsZippedEncrypted needs both bits.
        /// </summary>
        public static bool IsEncrypted(string sFileName)
        {
            return ((ExtensionOptions(sFileName) & EOptions.Encrypted) == EOptions.Encrypted);
        }

        public static bool IsZipped(string sFileName)
        {
            return ((ExtensionOptions(sFileName) & EOptions.Zipped) == EOptions.Zipped);
        }

        public static bool IsZippedEncrypted(string sFileName)
        {
            return ((ExtensionOptions(sFileName) & EOptions.ZippedEncrypted) == EOptions.ZippedEncrypted);
        }

        /// <summary>
        /// Only the last extension is dropped, so "docs/a.txt.zenc" becomes "docs/a.txt". Names
        /// without a special extension come back unchanged.
        /// </summary>
        public static string RemoveSpecialExtension(string sPathFileName)
        {
            if (ExtensionOptions(sPathFileName) == EOptions.None)
                return sPathFileName;

            string sPath = Path.GetDirectoryName(sPathFileName);
            string sTarget = Path.GetFileNameWithoutExtension(sPathFileName);

            return Path.Combine(sPath, sTarget);
        }

        public static string AddSpecialExtension(string sPathFileName, EOptions fopt)
        {
            string sExtension = SpecialExtension(fopt);

            // The extension is appended to the whole name, so "a.txt" with Zipped becomes
            // "a.txt.zpenc".
            return (sExtension == null) ? sPathFileName : string.Format("{0}{1}", sPathFileName, sExtension);
        }

        // date/time file utilities
        public static DateTime MostRecentModification(string sFileName)
        {
            // DateVoid serves as the marker for an unset time. If the creation time is unset, the
            // last access time is used. If the last write time is unset, the creation time is
            // used. Otherwise the later of creation and last write wins.
            FileInfo fiInfo = new FileInfo(sFileName);

            // return most recent real date
            if (fiInfo.CreationTime == DateVoid)
                return fiInfo.LastAccessTime;
            else if (fiInfo.LastWriteTime == DateVoid)
                return fiInfo.CreationTime;
            else
                return (fiInfo.CreationTime > fiInfo.LastWriteTime) ? fiInfo.CreationTime : fiInfo.LastWriteTime;
        }

        // zip/compress utilities

        private static void ExpandFromZipFile(string sfnSource, string sfnTarget)
        {
            // Decompresses byte by byte through InflaterInputStream. ReadByte returns -1 at the
            // end of the data, which ends the loop. FileMode.Create creates or truncates the
            // target.
            FileStream fsIn = new FileStream(sfnSource, FileMode.Open, FileAccess.Read);
            using FileStream fsOut = new FileStream(sfnTarget, FileMode.Create);
            using (InflaterInputStream fsInflater = new InflaterInputStream(fsIn))
            {
                // copy
                while (fsInflater.CanRead)
                {
                    int iByte = fsInflater.ReadByte();
                    if (iByte < 0 || iByte > byte.MaxValue)
                        break;
                    fsOut.WriteByte((byte)iByte);
                }
            }

            // close
            fsOut.Flush();
            fsOut.Close();
            fsIn.Close();
        }

        /// <summary>
        /// Reads the source one byte at a time and writes it through a DeflaterOutputStream onto
        /// the target. Disposing the deflater at the end of the using block finishes the compressed
        /// data.
        /// </summary>
        private static void CompressToZipFile(string sfnSource, string sfnTarget)
        {
            FileStream fsIn = new FileStream(sfnSource, FileMode.Open, FileAccess.Read);
            FileStream fsOut = new FileStream(sfnTarget, FileMode.Create);
            using (DeflaterOutputStream fsDeflator = new DeflaterOutputStream(fsOut))
            {
                // copy
                while (fsIn.CanRead)
                {
                    int iByte = fsIn.ReadByte();
                    if (iByte < 0 || iByte > byte.MaxValue)
                        break;

                    fsDeflator.WriteByte((byte)iByte);
                }
            }

            // close
            fsIn.Flush();
            fsIn.Close();
        }

        // zip-encrypt/unzip-unencrypt utilities

        public static void ZipEncryptFile(string sPathFile, EOptions eopt, string sPassword = null)
        {
            if (!File.Exists(sPathFile))
                throw new ApplicationException("ZipEncryptHandler: file does not exist");

            if (HasSpecialExtension(sPathFile))
                throw new ApplicationException("ZipEncryptHandler: file to reformat has special extension");

            // record recent modfication date to restore after work is done
            DateTime dtModified = MostRecentModification(sPathFile);

            // force encryption if a password is specified
            if (!string.IsNullOrEmpty(sPassword))
                eopt |= EOptions.Encrypted;

            // Because of the password rule above, Zipped with a password becomes ZippedEncrypted,
            // so "a.txt" turns into "a.txt.zpzenc" rather than "a.txt.zpenc".
            string sTarget = AddSpecialExtension(sPathFile, eopt);

            // Any old target is removed first, because File.Copy without overwrite would throw if
            // the target already existed; with no options the target is the input itself and stays.
            if (File.Exists(sTarget) && sTarget != sPathFile)
                File.Delete(sTarget);

            switch (eopt)
            {
                case EOptions.None:
                    File.Copy(sPathFile, sTarget);
                    break;
                case EOptions.Encrypted:
                case EOptions.ZippedEncrypted:
                    // The fourth argument is true only when the Zipped bit is set, so
                    // ZippedEncrypted is handled by this single call rather than by
                    // CompressToZipFile. The last argument is true here and false in
                    // UnzipUnencryptFile.
                    RijndaelStream.ProcessFiles(sPathFile, sTarget, sPassword, ((eopt & EOptions.Zipped) == EOptions.Zipped), true);
                    break;
                case EOptions.Zipped:
                    CompressToZipFile(sPathFile, sTarget);
                    break;
                default:
                    throw new ApplicationException("ZipEncryptHandler: unknown file options during copy");
            }

            // restore recent modification date
            File.SetCreationTime(sTarget, dtModified);
            // The times are set only after the target is fully written, so the target keeps the
            // source's most recent timestamp instead of the time of this run.
            File.SetLastWriteTime(sTarget, dtModified);
        }

        /// <summary>
        /// Reverses ZipEncryptFile. The options come from the extension and the target name from
        /// removing it, so "a.txt.zpzenc" is restored to "a.txt" via ProcessFiles with zipped set
        /// to true.
        /// </summary>
        public static void UnzipUnencryptFile(string sPathFile, string sPassword = null)
        {
            if (!File.Exists(sPathFile))
                throw new ApplicationException("ZipEncryptHandler: file does not exist");

            if (!HasSpecialExtension(sPathFile))
                throw new ApplicationException("ZipEncryptHandler: file to unformat has no special extension");

            // record recent modfication date to restore after work is done
            DateTime dtModified = MostRecentModification(sPathFile);

            EOptions fopt = ExtensionOptions(sPathFile);
            string sTarget = RemoveSpecialExtension(sPathFile);

            // The restored name may already hold an older plain file, and it is removed before any
            // output is written.
            if (File.Exists(sTarget))
                File.Delete(sTarget);

            switch (fopt)
            {
                case EOptions.None:
                    File.Copy(sPathFile, sTarget);
                    break;
                case EOptions.Encrypted:
                case EOptions.ZippedEncrypted:
                    // The password is required only for names with the Encrypted bit. This check
                    // runs after any old target has already been deleted.
                    if (string.IsNullOrEmpty(sPassword))
                        throw new ApplicationException("ZipEncryptHandler: missing password");

                    RijndaelStream.ProcessFiles(sPathFile, sTarget, sPassword, ((fopt & EOptions.Zipped) == EOptions.Zipped), false);
                    break;
                case EOptions.Zipped:
                    // The ".zpenc" files produced by CompressToZipFile are expanded here without
                    // any password.
                    ExpandFromZipFile(sPathFile, sTarget);
                    break;
                default:
                    throw new ApplicationException("ZipEncryptHandler: unknown folder extention during copy");
            }

            // restore recent modification date
            File.SetCreationTime(sTarget, dtModified);
            // As in ZipEncryptFile, both times on the restored file are set from the marked file's
            // most recent timestamp.
            File.SetLastWriteTime(sTarget, dtModified);
        }
    }
}
