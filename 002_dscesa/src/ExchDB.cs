/*
 * COM-visible contract for a mailbox database: mount state, logging and file paths, moving,
 * renaming and deleting it and its files, listing mailboxes and printing items. Each operation has
 * an out _Exception parameter for handing errors to COM callers.
 */
using System;
using System.Management.Automation;
using System.Runtime.InteropServices;

namespace ZalteTra {
   [ComVisible(true)]
   [Guid("C0142175-10FC-4FF0-A654-C435ECE30236")]
   public interface IDatabase {
      bool Mount(out _Exception err);
      bool Dismount(out _Exception err);
      bool Move(out _Exception err);
      bool Rename(out _Exception err);
      bool Delete(out _Exception err);
      void GetMailboxes(out IItemCollection mailboxes, out _Exception err);
      void DeleteFiles(out _Exception err);

      bool Mounted { get; }
      bool CircularLogging { get; }
      bool Recovery { get; }
      bool Replica { get; }
      string EdbFilePath { get; }
      string LogFolderPath { get; }
      string OriginalDatabase { get; set; }
      bool SetOverwrite(out _Exception err);
      /// <summary>
      /// Takes two long times and a mailbox name to exclude, and reports processed and unprocessed
      /// counts.
      /// </summary>
      void Print(long lSinceTime, long lSnapTime, string strExcludeMailbox, out int iProcessed, out int iUnProcessed, out _Exception err);
   }
}
