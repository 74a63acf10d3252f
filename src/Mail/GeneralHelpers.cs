/*
 * File helpers: choosing a settings file with a per-machine override, reading lines without
 * throwing, and appending errors to a log in the working directory, plus an integer check.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Tools
{
    public class GeneralHelpers
    {
        #region Filer

        /// <summary>
        /// The per-machine file wins when present: Navn "Mail" on machine PC1 gives
        /// Mappe/Mail_PC1.ini if it exists, else Mappe/Mail.ini, which may not exist either.
        /// </summary>
        public string FindSettingsFileName(string Navn, string Mappe)
        {
            string ServerFil = Path.Combine(Mappe, Navn + "_" + Environment.MachineName + ".ini");
            if (File.Exists(ServerFil))
            {
                return ServerFil;
            }
            return Path.Combine(Mappe, Navn + ".ini");
        }

        /// <summary>
        /// Any read failure, such as a missing file, yields an empty list, which is logged only
        /// when Logging is true.
        /// </summary>
        public List<string> Fil_LesFra(string FilNavn, bool Logging)
        {
            try
            {
                return new List<string>(File.ReadAllLines(FilNavn));
            }
            catch (Exception ex)
            {
                if (Logging)
                {
                    LogFeil("Fil_LesFra", ex.Message);
                }
                return new List<string>();
            }
        }

        public void LogFeil(string Metode, string Feil)
        {
            // The path depends on the current directory, so the log moves with
            // Directory.SetCurrentDirectory.
            File.AppendAllText(Path.Combine(Directory.GetCurrentDirectory(), "Feillogg.txt"), DateTime.Now + " " + Metode + ": " + Feil + Environment.NewLine);
        }

        #endregion

        /// <summary>
        /// Only int range counts: "12" and "-3" pass, "1.5" and "99999999999" fail.
        /// </summary>
        public bool isNumeric(string Tekst)
        {
            int Tall;
            return int.TryParse(Tekst, out Tall);
        }
    }
}
