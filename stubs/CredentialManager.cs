// Stand-in for Simple.CredentialManager (the Windows credential store), which NuGet does not serve
// here. Each credential is a file named after its Target in one folder under the user's local
// application data, so the service and a client of the same user share it.
using System;
using System.IO;

namespace Simple.CredentialManager
{
    public enum PersistenceType
    {
        Session = 1,
        LocalComputer,
        Enterprise
    }

    public class Credential
    {
        private static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "credentials");

        public string Target { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public PersistenceType PersistenceType { get; set; }

        private string FilePath => Path.Combine(Folder, Uri.EscapeDataString(Target));

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(FilePath, new[] { PersistenceType.ToString(), Uri.EscapeDataString(Username ?? ""), Uri.EscapeDataString(Password ?? "") });
        }

        public bool Exists() => File.Exists(FilePath);

        public void Load()
        {
            string[] lines = File.ReadAllLines(FilePath);
            PersistenceType = (PersistenceType)Enum.Parse(typeof(PersistenceType), lines[0]);
            Username = Uri.UnescapeDataString(lines[1]);
            Password = Uri.UnescapeDataString(lines[2]);
        }

        public void Delete() => File.Delete(FilePath);
    }
}
