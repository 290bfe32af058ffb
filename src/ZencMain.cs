/*
 * Parses the command line, checks the password and input file, and then runs one of two paths. A
 * file that ZipEncrypter.HasSpecialExtension accepts is reversed, and any other file is compressed
 * and/or encrypted, after which the input can be deleted. Validation problems collect into one
 * message. Exit codes are 0 for success, 1 when usage is shown and 3 for any other failure.
 */
using System;
using System.IO;

using GWUtilities.General;
using GWUtilities.Encryption;

namespace zenc
{
    class ZencMain
    {
        static int Main(string[] args)
        {
            CmdParser lCmdParser = new CmdParser();

            // This stays 3 when validation sets sMsg without requesting usage, because processing
            // is then skipped.
            int iResult = 3;
            bool bShowUsage = false;
            string sMsg = null;
            string sPassword = null;
            string sInputFile = null;
            bool bDeleteUnzippedInput = false;
            ZipEncrypter.EOptions eOpts = ZipEncrypter.EOptions.None;

            // A parse failure sets usage, so it returns 1 and also prints the message.
            bool bParseOk = lCmdParser.Parse(args, "cdpo?", (int)CmdParser.EFlags.PARSE_LONGCASE);

            if (!bParseOk)
            {
                sMsg = "invalid command line";
                bShowUsage = true;
            }
            else
            {
                CmdParser.CmdLineOption lOptUsage = lCmdParser.Option('?');

                if (lOptUsage != null)
                {
                    bShowUsage = true;
                }
                else if (lCmdParser.ArgumentCount < 1)
                {
                    sMsg = "invalid command line";
                    bShowUsage = true;
                }
                else
                {
                    CmdParser.CmdLineOption lOptPassword = lCmdParser.Option('p');
                    if (lOptPassword != null)
                    {
                        sPassword = lOptPassword.Tail();
                        // A short password stops before the input file is examined, and the
                        // message prints without usage.
                        if (sPassword.Length < 8)
                        {
                            sMsg = "password length must be >= 8 characters";
                        }
                    }
                    else
                    {
                        // A null password leaves the Encrypted flag unset on the plain-file path
                        // and is passed as null when reversing a processed file.
                        sPassword = null;
                    }

                    if (sMsg == null)
                    {
                        if (lCmdParser.OptionPresent('c'))
                        {
                            eOpts |= ZipEncrypter.EOptions.Zipped;
                        }

                        bDeleteUnzippedInput = lCmdParser.OptionPresent('d');

                        CmdParser.CmdLineArgument lInputFileArg = lCmdParser.Argument(0);

                        sInputFile = lInputFileArg.Item;
                        // Resolving against the current directory gives the existence check and
                        // the later File.Delete the same absolute path.
                        sInputFile = Path.GetFullPath(sInputFile);
                        if (!File.Exists(sInputFile))
                        {
                            sMsg = "input file does not exist";
                        }
                    }
                }
            }

            if (bShowUsage)
            {
                ZencMain.Usage();
                iResult = 1;
            }
            else if (sMsg == null)
            {
                try
                {
                    bool bInputFileIsZipped = ZipEncrypter.HasSpecialExtension(sInputFile);

                    if (bInputFileIsZipped)
                    {
                        // At this point eOpts can only hold Zipped from /c, since Encrypted is
                        // added later. So /p alone is allowed here and acts as the decryption
                        // password.
                        if (eOpts != ZipEncrypter.EOptions.None)
                        {
                            throw new ApplicationException("cannot change encryption/compression flags on pre-processed file");
                        }

                        ZipEncrypter.UnzipUnencryptFile(sInputFile, sPassword);
                    }
                    else
                    {
                        // Giving a password implies encryption. For example, /p:abcdefgh alone
                        // yields Encrypted, and adding /c yields Zipped|Encrypted.
                        if (!string.IsNullOrEmpty(sPassword))
                        {
                            eOpts |= ZipEncrypter.EOptions.Encrypted;
                        }

                        // With neither /c nor a password there is nothing to do, so the run fails
                        // instead of producing a plain copy.
                        if (eOpts == ZipEncrypter.EOptions.None)
                        {
                            throw new ApplicationException("cannot copy unprocessed file; specify encryption and/or compression");
                        }

                        ZipEncrypter.ZipEncryptFile(sInputFile, eOpts, sPassword);
                    }

                    // This is reached only if the processing call above returned without throwing,
                    // on either path.
                    if (bDeleteUnzippedInput)
                    {
                        File.Delete(sInputFile);
                    }

                    iResult = 0;
                }
                catch (Exception lX)
                {
                    // Every exception, including the ApplicationExceptions thrown above, becomes
                    // the printed message with exit code 3.
                    sMsg = lX.Message;
                    iResult = 3;
                }
            }

            // The message printed here can come from validation, parsing or a processing
            // exception.
            if (sMsg != null)
            {
                Console.WriteLine(string.Format("zenc: {0}; terminated", sMsg));
            }

            return iResult;
        }

        protected static void Usage()
        {
            string sHelp =
                "zenc: zip/encrypt file; result stored in same directory.  Usage:\r\n" +
                "\tzenc [/p:password /c /d] inputFile\r\n" +
                "\t/p:password\t(P)assword used for encryption or decryption.\r\n" +
                "\t/c\t\t(C)ompress input.\r\n" +
                "\t/d\t\t(D)elete original input after processing.\r\n" +
                "\tOutput file name defaults to '{inputFileName.ext}.{zenc|zpenc|zpzenc}'\r\n" +
                "\tOutput is encrypted if password given.\r\n";
            Console.WriteLine(sHelp);
        }
    }
}
