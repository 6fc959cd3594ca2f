/*
 * Identifies a player by a hash of the operating-system user name and by a Steam player id. Two
 * ids match if the hashes are equal or both carry the same non-zero Steam id. Saves older than
 * version 0.2.26 hold only a Steam id string, which is parsed and also used to set ID.
 */
using STMG.Utility;
using System;

namespace Sweet_Transit.World
{
    public class UserID
    {
        public int ID { get; private set; }
        public ulong Steam_id { get; private set; }

        public UserID() 
        {
            ID = GetID();
            Steam_id = GetSteamID();
        }

        public static int GetID() => Environment.UserName.GetHashCode();
        public static ulong GetSteamID() => SteamManager.GetPlayerID();

        public bool Compare(UserID user) => ID == user.ID || (Steam_id == user.Steam_id && Steam_id != 0);

        public void GetData(SavingStream stream) {
            stream += ID;
            stream += Steam_id;
        }
        public UserID(SavingHeader header, ReadingStream stream)
        {
            if (header.version < new STVisual.Utility.Version(0, 2, 26)) 
            {
                // If the stored string is not a number, the current player's Steam id is used
                // instead.
                if (ulong.TryParse((string)stream, out ulong steam_id))
                    Steam_id = steam_id;
                else
                    Steam_id = GetSteamID();
                
                ID = (int)Steam_id;
            }
            else 
            {
                ID = (int)stream;
                Steam_id = (ulong)stream;
            }
        }
    }
}
