/*
 * Plain data holder with no logic: a language that starts as "nl", playlists kept as string-keyed
 * dictionaries and favorites kept as strings.
 */
using System.Collections.Generic;

namespace VelnoRio
{
    public class AppDatabase
    {
        public string MacId { get; set; }
        public string DeviceKey { get; set; }
        public string Language { get; set; }
        
        public Dictionary<string, object> ActivePlaylist { get; set; }
        public List<Dictionary<string, object>> Playlists { get; set; }
        public List<string> Favorites { get; set; }

        /// <summary>
        /// ActivePlaylist stays null until it is set, while both lists start empty.
        /// </summary>
        public AppDatabase()
        {
            Language = "nl";
            Playlists = new List<Dictionary<string, object>>();
            Favorites = new List<string>();
        }
    }
}
