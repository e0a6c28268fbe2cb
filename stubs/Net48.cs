// Stand-in for the .NET 5+ members that the files call and that neither net48 nor the Polyfill
// package gives (or gives wrongly under Mono). Declared in the global namespace, these take
// precedence over Polyfill's.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;

enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, UnawareGdiScaled }

static class Net48
{
    extension(Path)
    {
        /// <summary>Rooted in a way that no current drive or folder can change: "/x" on Unix; "C:\x" or "\\server\x" on Windows.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/' ? path.StartsWith("/") :
            path.Length > 2 && path[1] == ':' && char.IsLetter(path[0]) && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\") || path.StartsWith("//");
    }

    extension(string text)
    {
        /// <summary>The runtime rejects TrimEntries, so the split trims here and then drops what is empty.</summary>
        public string[] Split(char separator, StringSplitOptions options)
        {
            var parts = text.Split(separator).Select(x => (options & StringSplitOptions.TrimEntries) != 0 ? x.Trim() : x);
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(x => x.Length > 0).ToArray() : parts.ToArray();
        }
    }

    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    extension(TextBox box)
    {
        /// <summary>A grey label inside the box, shown while the box is empty.</summary>
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, AutoSize = true, Location = new Point(1, 1), ForeColor = SystemColors.GrayText, Tag = "theme-muted", Cursor = Cursors.IBeam };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }

    extension(MatchCollection matches)
    {
        public IEnumerable<T> Select<T>(Func<Match, T> selector) => matches.Cast<Match>().Select(selector);
    }

    extension(RSA rsa)
    {
        /// <summary>Reads a PUBLIC KEY PEM block through BouncyCastle.</summary>
        public void ImportFromPem(string pem)
        {
            var key = (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(pem)).ReadObject();
            rsa.ImportParameters(Org.BouncyCastle.Security.DotNetUtilities.ToRSAParameters(key));
        }
    }

    extension(Application)
    {
        /// <summary>Mono's X11 toolkit draws at the screen's own scale and has no process DPI mode to change.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(Environment)
    {
        /// <summary>The running program's .exe (under Mono the process itself is mono).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }
}
