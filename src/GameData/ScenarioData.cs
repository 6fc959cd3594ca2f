/*
 * Keeps each scenario's best score in a file in the app data folder. The constructor loads it, Add
 * changes the list in memory, and Save writes it back in the same layout: a count followed by name
 * and score pairs. GetStars turns the stored scores into star totals using each scenario's
 * thresholds.
 */
using STMG.Utility;
using Sweet_Transit.Entity;
using System.IO;

namespace Sweet_Transit.GameData
{
    public class ScenarioData
    {
        private const string Save_name = "scenario.dat";

        public Highscore[] Highscores { get; private set; }

        private ScenarioData()
        {
            Load();
        }

        /// <summary>
        /// Each call reads the file again and returns a new instance.
        /// </summary>
        public static ScenarioData Get()
        {
            return new();
        }

        public int GetStars(string category)
        {
            int stars = 0;
            for (int i = 0; i < Highscores.Length; i++)
            {
                var entity = Main.data.Scenarios[Highscores[i].Name];
                // Scores for scenarios missing from the data, or in another category, are skipped.
                if (entity == null || entity.Category != category)
                    continue;

                // Up to three stars per scenario: with thresholds 100, 200 and 300, a score of 250
                // adds 2.
                if (Highscores[i].Score >= entity.Stars[2])
                    stars += 3;
                else if (Highscores[i].Score >= entity.Stars[1])
                    stars += 2;
                else if (Highscores[i].Score >= entity.Stars[0])
                    stars++;
            }
            return stars;
        }
        public Highscore Get(string name)
        {
            for (int i = 0; i < Highscores.Length; i++)
            {
                if (Highscores[i].Name == name)
                    return Highscores[i];
            }
            // An absent name gives a default Highscore with a null Name and a score of 0.
            return default;
        }

        public void Load()
        {
            if (!File.Exists(Data.GetAppDataPath() + Save_name))
            {
                Highscores = new Highscore[0];
                return;
            }

            try
            {
                ReadingStream stream = new(Data.GetAppDataPath() + Save_name);
                Highscores = new Highscore[(int)stream];
                for (int i = 0; i < Highscores.Length; i++)
                {
                    string name = (string)stream;
                    int score = (int)stream;
                    Highscores[i] = new(name, score);
                }
            }
            catch
            {
                // Any read error, such as a truncated file, leaves an empty list rather than a
                // partly filled one.
                Highscores = new Highscore[0];
            }
        }
        public void Add(string name, int score)
        {
            for (int i = 0; i < Highscores.Length; i++)
            {
                if (Highscores[i].Name == name)
                {
                    // Highscore is a struct, so it is changed through the array element to update
                    // the stored copy; the given score replaces the old one.
                    Highscores[i].Update(score);
                    return;
                }
            }
            // A new name is appended by growing the array by one.
            Highscore[] array = new Highscore[Highscores.Length + 1];
            Highscores.CopyTo(array, 0);
            array[Highscores.Length] = new(name, score);
            Highscores = array;
        }
        public void Save()
        {
            SavingStream stream = new(16);
            stream += Highscores.Length;
            for (int i = 0; i < Highscores.Length; i++)
            {
                stream += Highscores[i].Name;
                stream += Highscores[i].Score;
            }
            using FileStream file = File.Create(Data.GetAppDataPath() + Save_name);
            stream.Write(file);
        }

        public struct Highscore
        {
            public string Name { get; private set; }
            public int Score { get; private set; }

            public Highscore(string name, int score)
            {
                Name = name;
                Score = score;
            }

            public void Update(int score)
            {
                Score = score;
            }
        }
    }
}
