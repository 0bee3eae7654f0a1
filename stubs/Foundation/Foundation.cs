// Stand-in for the members of Xamarin.Mac's Foundation namespace that the Mac start calls (not
// served here). NSFileManager.TrashItem really moves the file or folder into ~/.Trash.
using System;
using System.IO;

namespace Foundation
{
    public class NSUrl
    {
        NSUrl(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public static NSUrl FromFilename(string path)
        {
            return new NSUrl(path);
        }

        public override string ToString()
        {
            return "file://" + Path;
        }
    }

    public class NSError
    {
        public NSError(string description)
        {
            LocalizedDescription = description;
        }

        public string LocalizedDescription { get; }

        public override string ToString()
        {
            return LocalizedDescription;
        }
    }

    public class NSFileManager
    {
        public static NSFileManager DefaultManager { get; } = new NSFileManager();

        /// <summary>
        /// Moves the item into ~/.Trash (HOME decides where), under "name 2.ext" and so on when the
        /// name is taken there. Returns false with an error when it cannot.
        /// </summary>
        public bool TrashItem(NSUrl url, out NSUrl resultingItemUrl, out NSError error)
        {
            resultingItemUrl = null;
            error = null;
            try
            {
                string source = System.IO.Path.GetFullPath(url.Path).TrimEnd('/');
                bool isDirectory = Directory.Exists(source);
                if (!isDirectory && !File.Exists(source))
                {
                    error = new NSError($"The file \"{url.Path}\" couldn't be moved to the Trash because it doesn't exist.");
                    return false;
                }
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home))
                    home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Every item lands in this folder; macOS puts items from another volume in that
                // volume's own .Trashes.
                string trash = System.IO.Path.Combine(home, ".Trash");
                Directory.CreateDirectory(trash);
                string name = System.IO.Path.GetFileName(source);
                string extension = System.IO.Path.GetExtension(name);
                string stem = name.Substring(0, name.Length - extension.Length);
                if (stem.Length == 0)
                {
                    stem = name;
                    extension = "";
                }
                string target = System.IO.Path.Combine(trash, name);
                for (int i = 2; File.Exists(target) || Directory.Exists(target); i++)
                    target = System.IO.Path.Combine(trash, stem + " " + i + extension);
                if (isDirectory)
                    Directory.Move(source, target);
                else
                    File.Move(source, target);
                resultingItemUrl = NSUrl.FromFilename(target);
                return true;
            }
            catch (Exception ex)
            {
                error = new NSError($"The file \"{url?.Path}\" couldn't be moved to the Trash: {ex.Message}");
                return false;
            }
        }
    }
}
