/*
 * Reads the language catalogue from a tab-separated file in the program's Languages folder into a
 * shared static list, and looks entries up by numeric ID. Load must run before Language finds
 * anything, and it appends without clearing the list.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Galrelia
{
    /// <summary>
    /// Classe con la lista delle lingue disponibili
    /// </summary>
    public class LanguageList
    {
        private static string PATH = "";

        /// <summary>
        /// Lista di descrizione delle lingue
        /// </summary>
        public static List<Language> Items = new List<Language>();

        static LanguageList()
        {
            //il file delle lingue per default è quello installato con il programma
            PATH = System.Windows.Forms.Application.StartupPath + "\\Languages\\Languages.dat";
        }

        /// <summary>
        /// Caricamento del file delle lingue
        /// </summary>
        /// <returns></returns>
        public static void Load()
        {
            try
            {
                TextReader tr = new StreamReader(PATH);
                string line;
                while ((line = tr.ReadLine()) != null)
                {
                    // Empty fields are dropped, so runs of tabs count as one separator.
                    string[] ss = line.Split('\t');
                    List<string> list = new List<string>();
                    foreach (string s in ss)
                        if (s != "")
                            list.Add(s);
                    // Only lines with exactly four fields are used: ID, description, image name,
                    // resource name.
                    if (list.Count == 4)
                    {
                        Language l = new Language();
                        l.ID = int.Parse(list[0]);
                        l.Descrizione = list[1];
                        l.Image = System.Windows.Forms.Application.StartupPath + "\\Images\\" + list[2];
                        l.FileResource = System.Windows.Forms.Application.StartupPath + "\\Languages\\" + list[3];

                        // An entry is kept only if both its image and resource files exist.
                        if (File.Exists(l.Image) && File.Exists(l.FileResource))
                            Items.Add(l);
                    }
                }
                tr.Close();
            }
            catch (Exception e)
            {
                // A failure, such as a non-numeric ID, is logged and ends loading. Entries added
                // before it stay in the list.
                Logger.AddLog(true, "LanguageList.Load", e.Message);
            }
        }

        /// <summary>
        /// Returns the first entry with a matching ID, or null if none matches.
        /// </summary>
        public static Language Language(int langID)
        {
            foreach (Language l in Items)
            {
                if (l.ID == langID)
                    return l;
            }
            return null;
        }
    }
}
