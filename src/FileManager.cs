/*
 * Keeps open file streams and SerzData readers in two lists, and a file's position in its list is
 * the handle returned to callers. Opening a plain file retries after a failure for as long as the
 * user picks Retry in a dialog, and returns -1 on Cancel. Opening a Serz file opens a base stream
 * first and then wraps it. Closing marks an index as closed and removes entries only from the end
 * of the list, so handles of later files stay valid. A static holder exposes one shared instance,
 * which is null until InitializeSettings creates it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using SerzTools.SerzStream;
using SerzTools;

namespace RSBinTool
{
    public class FileManager
    {
        /// <summary>
        /// A closed stream stays at its position until every entry after it has been closed too.
        /// </summary>
        List<FileStream> baseFiles;
        List<SerzData> serzFiles;
        /// <summary>
        /// These indices are closed but not yet removed, since removing them would shift the
        /// handles that follow.
        /// </summary>
        List<int> closedBaseFiles;
        List<int> closedSerzFiles;
        public List<FileStream> BaseFiles
        {
            get
            {
                return baseFiles;
            }
            set
            {
                baseFiles = value;
            }
        }
        public List<SerzData> SerzFiles
        {
            get
            {
                return serzFiles;
            }
            set
            {
                serzFiles = value;
            }
        }

        public FileManager()
        {
            baseFiles = new List<FileStream>();
            serzFiles = new List<SerzData>();
            closedBaseFiles = new List<int>();
            closedSerzFiles = new List<int>();
        }
        public int OpenFile(string fileName, FileMode fileMode, FileAccess fileAccess)
        {
            // The open is attempted again each time the user picks Retry.
            bool isError = true;

            while (isError)
            {
                isError = false;

                FileStream fileStream;
                try
                {
                    fileStream = new FileStream(fileName, fileMode, fileAccess);
                    baseFiles.Add(fileStream);
                    // The stream was just appended, so this is its last position, Count - 1.
                    return baseFiles.IndexOf(fileStream);
                }
                catch (Exception e)
                {
                    string messageText = e.Message;

                    if (e is UnauthorizedAccessException)
                    {
                        messageText += Environment.NewLine + "Check the file is not set to 'Read Only'";
                    }
                    // With no form open the dialog has no owner and shows a fixed caption.
                    IWin32Window owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                    string caption = Application.OpenForms.Count > 0 ? Application.OpenForms[0].Text : "RSBinTool";
                    // Cancel returns -1, which OpenSerzFile checks as its failure value.
                    if (MessageBox.Show(owner, messageText, caption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Retry)
                    {
                        isError = true;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
            return -1;
        }
        public int OpenFile(string fileName, FileMode fileMode)
        {
            return OpenFile(fileName, fileMode, FileAccess.ReadWrite);
        }
        public int OpenSerzFile(string fileName, FileMode fileMode)
        {
            int baseFileId = OpenFile(fileName, fileMode);

            if (baseFileId == -1)
            {
                return baseFileId;
            }
            // The base stream stays in baseFiles at baseFileId, but only the serzFiles index is
            // returned.
            SerzData serzFile = new SerzData(baseFiles[baseFileId]);
            this.serzFiles.Add(serzFile);
            return serzFiles.IndexOf(serzFile);
        }
        public void CloseFile(int index)
        {
            baseFiles[index].Close();
            closedBaseFiles.Add(index);
            // Example: with handles 0, 1 and 2 where 1 is already closed, closing 2 removes 2 and
            // then 1, leaving Count 1.
            cleanUpBaseFilesMinor();
        }
        public void CloseSerzFile(int index)
        {
            // Closes the reader's underlying stream too, as the caller holds no base index for it.
            serzFiles[index].Close();
            closedSerzFiles.Add(index);
            cleanUpSerzFilesMinor();
        }

        /// <summary>
        /// Removes entries from the end while the last index is marked closed. On an empty list,
        /// Count - 1 is -1, which is never marked, so the loop ends.
        /// </summary>
        private void cleanUpBaseFilesMinor()
        {
            bool cleanedUp = true;

            while (cleanedUp)
            {
                int checkId = baseFiles.Count - 1;

                if (closedBaseFiles.IndexOf(checkId) > -1)
                {
                    baseFiles.RemoveAt(checkId);
                    closedBaseFiles.Remove(checkId);
                }
                else
                {
                    cleanedUp = false;
                }
            }
        }
        /// <summary>
        /// Trims Serz readers from the end in the same way as base files.
        /// </summary>
        private void cleanUpSerzFilesMinor()
        {
            bool cleanedUp = true;

            while (cleanedUp)
            {
                int checkId = serzFiles.Count - 1;

                if (closedSerzFiles.IndexOf(checkId) > -1)
                {
                    serzFiles.RemoveAt(checkId);
                    closedSerzFiles.Remove(checkId);
                }
                else
                {
                    cleanedUp = false;
                }
            }
        }

        /// <summary>
        /// Serz readers are not closed here. Their streams are held in baseFiles, and this loop
        /// closes any base stream not already marked closed.
        /// </summary>
        public void CloseAllFiles()
        {
            for (int i = 0; i < baseFiles.Count; i++)
            {
                if (closedBaseFiles.IndexOf(i) == -1)
                {
                    baseFiles[i].Close();
                }
            }
            // Clearing restarts handle numbering at 0, so any index held from before no longer
            // refers to the same file.
            baseFiles.Clear();
            closedBaseFiles.Clear();
            serzFiles.Clear();
            closedSerzFiles.Clear();
        }
    }

    public static class Global
    {
        /// <summary>
        /// Null until InitializeSettings runs.
        /// </summary>
        static FileManager fileManager;

        public static FileManager FileManager
        {
            get
            {
                return fileManager;
            }
            set
            {
                fileManager = value;
            }
        }

        public static void InitializeSettings()
        {
            fileManager = new FileManager();
        }
    }
}
