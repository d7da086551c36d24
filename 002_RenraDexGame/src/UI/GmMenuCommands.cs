/*
 * Builds GM chat command strings from checked arguments and throws ArgumentException on any value
 * out of range. CanOpen allows the menu at permission 2 or above, or for a name tagged [GM] or
 * [PM].
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Game.UI;

/// <summary>Construye y valida los comandos de chat del menú GM.</summary>
public static class GmMenuCommands{
    public static bool CanOpen(byte permission,string? name)=>permission>=2||(name?.Contains("[GM]",StringComparison.OrdinalIgnoreCase)==true)||(name?.Contains("[PM]",StringComparison.OrdinalIgnoreCase)==true);
    /// <summary>
    /// The count must be from 1 to 40, and the effect must be one of the six listed codes.
    /// </summary>
    public static string Item(uint id,int plus,int bless,int enchant,int socket1,int socket2,int count,int effect){if(id==0||plus<0||plus>12||bless<0||bless>7||enchant<0||enchant>255||socket1<0||socket1>255||socket2<0||socket2>255||count<1||count>40||!new[]{0,100,200,201,202,203}.Contains(effect))throw new ArgumentException("Opciones de objeto inválidas.");return $"!item {id} {plus} {bless} {enchant} {socket1} {socket2} {count} {effect}";}
    public static string Spell(uint id,int level,IEnumerable<int>availableLevels){if(id==0||id>ushort.MaxValue||!availableLevels.Contains(level))throw new ArgumentException("Nivel no disponible.");return $"!spell {id} {level}";}
    /// <summary>
    /// Surrounding spaces are trimmed first. Inner whitespace, control characters, '!' and the word
    /// "all" are rejected, so the result is one player name.
    /// </summary>
    public static string PlayerTarget(string text){text=text.Trim();if(text.Length<1||text.Length>32||text.Equals("all",StringComparison.OrdinalIgnoreCase)||text.Any(c=>char.IsWhiteSpace(c)||char.IsControl(c)||c=='!'))throw new ArgumentException("Selecciona o escribe un solo nombre de jugador.");return text;}
}
