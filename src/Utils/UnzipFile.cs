using System;
using System.IO;
using System.IO.Compression;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
    public static class UnzipFile
	{
		/// <summary>
		/// Extracts every file in sourceFolder/fileName straight into destFolder. Returns true when
		/// all entries were written and false on any exception.
		/// </summary>
		public static bool Unzip(string fileName, string sourceFolder, string destFolder)
		{
            bool success = true;
            string filePath = Path.Combine(sourceFolder, fileName);

            try
            {
                using var archive = ZipFile.OpenRead(filePath);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Only the entry's file name is used, so files from different archive folders
                    // land side by side, and a later one overwrites an earlier one with the same
                    // name.
                    string fullPath = Path.Combine(destFolder, entry.Name);

                    // Se l'elemento è un file, lo estraiamo
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        // Se l'entry è una cartella, creiamo la struttura di cartelle nel percorso di destinazione
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(fullPath);
                        }
                        else
                        {
                            // Cream la directory di destinazione, se non esiste
                            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
                            // Estraiamo il file
                            entry.ExtractToFile(fullPath, true);
                        }
                    }
                }

                Console.WriteLine("Estrazione completata.");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Si è verificato un errore: " + ex.Message);
                success = false;
            }
            return success;
        }
    }
}
