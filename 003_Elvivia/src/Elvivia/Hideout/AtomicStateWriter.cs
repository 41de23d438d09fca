using System;
using System.IO;
using System.Text;

namespace Elvivia.Hideout;

/// <summary>
/// Replaces the state file whole: the text goes to a temporary file beside it, which then takes
/// the file's place, so a reader sees the old record or the new one, never a part.
/// </summary>
internal sealed class AtomicStateWriter {
  private readonly string path;
  internal AtomicStateWriter(string path) { this.path = path; }

  internal void Write(HideoutState state) {
    var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    try {
      // UTF-16 with a byte order mark, which the Windows profile API reads as Unicode.
      File.WriteAllText(temp, state.Render(), new UnicodeEncoding(false, true));
      if(File.Exists(path)) File.Replace(temp, path, null);
      else File.Move(temp, path);
    } finally {
      if(File.Exists(temp)) File.Delete(temp);
    }
  }
}
