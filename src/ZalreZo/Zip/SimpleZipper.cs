/*
 * Collects named byte blobs in memory and writes them as entries of one zip file.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ZalreZo.Zip {
  public class SimpleZipper {
    private readonly List<KeyValuePair<string, byte[]>> mBlobs = new List<KeyValuePair<string, byte[]>>();

    /// <summary>
    /// aName is the entry name inside the zip; nothing is written before SaveToFile.
    /// </summary>
    public void AddDataBlob(byte[] aData, string aName) {
      mBlobs.Add(new KeyValuePair<string, byte[]>(aName, aData));
    }

    /// <summary>
    /// Creates or overwrites the zip with all blobs added so far, in the order they were added.
    /// </summary>
    public void SaveToFile(string aFilename) {
      using (var lStream = new FileStream(aFilename, FileMode.Create))
      using (var lArchive = new ZipArchive(lStream, ZipArchiveMode.Create)) {
        foreach (var lBlob in mBlobs) {
          using (var lEntryStream = lArchive.CreateEntry(lBlob.Key).Open()) {
            lEntryStream.Write(lBlob.Value, 0, lBlob.Value.Length);
          }
        }
      }
    }
  }
}
