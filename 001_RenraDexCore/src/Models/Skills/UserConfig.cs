/*
 * Stores a user's selected spell ID as indented JSON. Load returns a fresh instance with ID 0 when
 * the file is missing, unreadable or holds JSON null, and Save ignores every write error.
 */
using System.IO;
using System.Text.Json;

namespace RenraDex.Core.Models.Skills
{
    public class UserConfig
    {
        public ushort SelectedSpellId { get; set; }

        public static UserConfig Load(string path)
        {
            try
            {
                if (File.Exists(path))
                    return JsonSerializer.Deserialize<UserConfig>(File.ReadAllText(path)) ?? new UserConfig();
            }
            catch
            {
            }
            return new UserConfig();
        }

        public void Save(string path)
        {
            try
            {
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
            }
            catch
            {
            }
        }
    }
}
