using System;
using System.Collections.Generic;

namespace FenroNor.BelvoVia.Project
{
  /// <summary>
  /// Files in Misc folder event arguments
  /// </summary>
  public class FilesInMiscEventArgs : EventArgs
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="filePaths">List of filepaths</param>
    /// <param name="isRemove">Is removed</param>
    public FilesInMiscEventArgs(List<string> filePaths, bool isRemove = false)
    {
      // The list is kept by reference, not copied. The single-path constructor wraps its argument
      // in a one-element list, so a null path gives a list holding one null.
      FilePaths = filePaths;
      IsRemove = isRemove;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="filePath">List of filepaths</param>
    /// <param name="isRemove">Is removed</param>
    public FilesInMiscEventArgs(string filePath, bool isRemove = false) :
      this(new List<string>() { filePath }, isRemove)
    {
    }

    /// <summary>
    /// Filepaths
    /// </summary>
    public List<string> FilePaths { get; set; }

    /// <summary>
    /// Removed
    /// </summary>
    public bool IsRemove { get; set; }
  }
}
