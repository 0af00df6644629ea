using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

static class Program {
  const string Marker = "VALRINIA_G360_SFX_V2";
  [STAThread]
  static int Main() {
    string tempDir = null;
    try {
      var ask = MessageBox.Show("Se instalará o actualizará un componente oficial de VALRINIA GESTIÓN 360.\r\n\r\nLos datos y licencias existentes se conservarán.\r\n\r\n¿Desea continuar?", "VALRINIA GESTIÓN 360 · Instalación", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
      if (ask != DialogResult.Yes) return 0;

      string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
      byte[] markerBytes = Encoding.ASCII.GetBytes(Marker);
      using (var fs = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        long footer = markerBytes.Length + 8;
        if (fs.Length < footer) throw new Exception("Payload no encontrado.");
        fs.Seek(-markerBytes.Length, SeekOrigin.End);
        byte[] m = new byte[markerBytes.Length];
        fs.Read(m, 0, m.Length);
        if (Encoding.ASCII.GetString(m) != Marker) throw new Exception("Firma interna del instalador no válida.");
        // The footer is laid out as payload, then an 8-byte length, then the marker. With the
        // 20-byte marker, a 1000-byte file and a length of 500, the payload starts at 1000 - 20 -
        // 8 - 500 = 472.
        fs.Seek(-(markerBytes.Length + 8), SeekOrigin.End);
        byte[] lenBytes = new byte[8];
        fs.Read(lenBytes, 0, 8);
        // BitConverter reads in machine byte order, so the length must have been written the same
        // way.
        long payloadLen = BitConverter.ToInt64(lenBytes, 0);
        long payloadStart = fs.Length - markerBytes.Length - 8 - payloadLen;
        // Rejects a zero or negative length and any length larger than the bytes in front of the
        // footer.
        if (payloadLen <= 0 || payloadStart < 0) throw new Exception("Tamaño interno inválido.");

        // A fresh GUID folder keeps runs apart, since ExtractToDirectory throws if a file already
        // exists.
        tempDir = Path.Combine(Path.GetTempPath(), "VALRINIA_SETUP_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        string payloadPath = Path.Combine(tempDir, "payload.zip");
        using (var outFs = new FileStream(payloadPath, FileMode.Create, FileAccess.Write)) {
          fs.Seek(payloadStart, SeekOrigin.Begin);
          byte[] buffer = new byte[65536];
          long remaining = payloadLen;
          while (remaining > 0) {
            int read = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
            // A short read ends the copy instead of looping forever.
            if (read <= 0) throw new EndOfStreamException();
            outFs.Write(buffer, 0, read);
            remaining -= read;
          }
        }
        string payloadDir = Path.Combine(tempDir, "payload");
        Directory.CreateDirectory(payloadDir);
        ZipFile.ExtractToDirectory(payloadPath, payloadDir);
        string installer = Path.Combine(payloadDir, "install.ps1");
        if (!File.Exists(installer)) throw new Exception("Falta motor de instalación.");
        var psi = new ProcessStartInfo();
        psi.FileName = "powershell.exe";
        psi.Arguments = "-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"" + installer + "\"";
        psi.WorkingDirectory = payloadDir;
        // CreateNoWindow only takes effect without shell execute.
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WindowStyle = ProcessWindowStyle.Hidden;
        using (var p = Process.Start(psi)) {
          p.WaitForExit();
          if (p.ExitCode != 0) {
            string detail = null;
            string errPath = Path.Combine(payloadDir, "install-error.txt");
            // A failure reading the error file falls back to the exit-code message.
            try { if (File.Exists(errPath)) detail = File.ReadAllText(errPath, Encoding.UTF8).Trim(); } catch {}
            if (string.IsNullOrWhiteSpace(detail)) detail = "La instalación no pudo completarse (código " + p.ExitCode + ").";
            throw new Exception(detail);
          }
        }
      }
      MessageBox.Show("Instalación completada correctamente.", "VALRINIA GESTIÓN 360", MessageBoxButtons.OK, MessageBoxIcon.Information);
      return 0;
    } catch (Exception ex) {
      MessageBox.Show(ex.Message, "VALRINIA GESTIÓN 360 · Error de instalación", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 2;
    } finally {
      // Cleanup errors are swallowed so they never replace the result already shown.
      try { if (tempDir != null && Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch {}
    }
  }
}
