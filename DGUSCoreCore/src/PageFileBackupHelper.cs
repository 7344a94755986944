/*
 * Reads a page file that keeps a one-level ".backup" copy beside it. If no backup exists, the
 * current file is first copied to one. If the main file cannot be read or is blank (unless
 * allowEmpty is set), a backup that existed before the call is copied over the file and read
 * instead. Any backup is deleted after a successful read or after a restore attempt. A backup is
 * left behind only when the read fails and no backup existed beforehand.
 */
using System;
using System.IO;

namespace DGUSCore.Core
{
    public static class PageFileBackupHelper
    {
        public static bool TryLoadWithBackup(string filePath, out string content, bool allowEmpty = false) {
            content = null;
            string backupPath = filePath + ".backup";
            // This is captured before the copy below, so a backup made during this call is never
            // used for a restore in the same call.
            bool backupExists = File.Exists(backupPath);

            // 如备份不存在，先用当前文件建立一次备份，确保后续始终有备份
            if (!backupExists && File.Exists(filePath)) {
                try {
                    File.Copy(filePath, backupPath, true);
                } catch {
                    // 忽略备份失败（可能只读或并发），后续仍尝试读取文件
                }
            }

            // 尝试读主文件
            bool readOk = false;
            try {
                content = File.ReadAllText(filePath);
                readOk = true;
            } catch (Exception) {
                readOk = false;
            }

            // A whitespace-only file counts as unusable unless allowEmpty is set.
            bool contentValid = readOk && (allowEmpty || !string.IsNullOrWhiteSpace(content));

            // 主文件不可用且存在备份时，尝试用备份覆盖回去并读取
            if (!contentValid && backupExists) {
                try {
                    File.Copy(backupPath, filePath, true);
                    content = File.ReadAllText(filePath);
                    contentValid = allowEmpty || !string.IsNullOrWhiteSpace(content);
                } catch {
                    contentValid = false;
                }

                // 无论恢复是否成功，都删除备份
                try { File.Delete(backupPath); } catch { }
            }

            if (contentValid) {
                // 读取成功清理残留备份
                try {
                    if (File.Exists(backupPath)) {
                        File.Delete(backupPath);
                    }
                } catch {
                }
                return true;
            }

            // Content is always null on a false result, even if unusable text was read.
            content = null;
            return false;
        }
    }
}
