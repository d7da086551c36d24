/*
 * Keeps a GM menu catalog that can be filtered, selected from and paged. SetEntries sorts by name
 * (ignoring case), then level, then id, and then clears all filters. SetFilter rebuilds Filtered,
 * and Select and PageEntries read only from Filtered.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraDex.Game.UI;

/// <summary>Entrada del catálogo del menú GM.</summary>
public sealed record GmMenuEntry(uint Id,string Name,string Category,int Level,int Quality,string Description);

/// <summary>Estado navegable de catálogo ordenado determinísticamente.</summary>
public sealed class GmCatalogState{
    public IReadOnlyList<GmMenuEntry>Entries{get;private set;}=Array.Empty<GmMenuEntry>();
    public IReadOnlyList<GmMenuEntry>Filtered{get;private set;}=Array.Empty<GmMenuEntry>();
    public GmMenuEntry?Selected{get;private set;}
    public int Page{get;set;}
    public void SetEntries(IEnumerable<GmMenuEntry>entries){Entries=entries.OrderBy(e=>e.Name,StringComparer.OrdinalIgnoreCase).ThenBy(e=>e.Level).ThenBy(e=>e.Id).ToArray();Selected=null;SetFilter();}
    public void SetFilter(string?category=null,int minLevel=0,int maxLevel=int.MaxValue,int?quality=null,string?prefix=null){
        // A quality of 0 also matches any entry with Quality 5 or less; other qualities must match
        // exactly.
        Filtered=Entries.Where(e=>(category==null||e.Category==category)&&e.Level>=minLevel&&e.Level<=maxLevel&&(!quality.HasValue||e.Quality==quality.Value||(quality==0&&e.Quality<=5))&&(string.IsNullOrEmpty(prefix)||e.Name.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))).ToArray();
        // A selection whose id falls outside the new filter is cleared, and paging restarts at 0.
        if(Selected!=null&&!Filtered.Any(e=>e.Id==Selected.Id))Selected=null;Page=0;
    }
    public void Select(uint id)=>Selected=Filtered.FirstOrDefault(e=>e.Id==id);
    /// <summary>
    /// With 25 entries and size 10, the last page is (25-1)/10 = 2, so Page 5 clamps to 2 and
    /// returns entries 20–24.
    /// </summary>
    public IReadOnlyList<GmMenuEntry>PageEntries(int size){size=Math.Max(1,size);Page=Math.Clamp(Page,0,Math.Max(0,(Filtered.Count-1)/size));return Filtered.Skip(Page*size).Take(size).ToArray();}
}
