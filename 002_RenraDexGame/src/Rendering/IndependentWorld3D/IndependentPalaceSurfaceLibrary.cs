/*
 * Loads a surface-material definition and builds GPU textures for it, four maps per profile, in
 * strict package order. Callers pass a definition read by ReadDefinition to Initialize once, then
 * step the UploadMap enumerator for each prepared map in sequence. Each completed group of four
 * publishes a Profile under its id and every alias. A running byte total caps all uploads at
 * MaximumBytes, and Dispose releases every texture and clears both lookups.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using RenraDex.Core.Content;

namespace RenraDex.Game.Rendering.IndependentWorld3D
{
    internal sealed partial class IndependentPalaceSurfaceLibrary : IDisposable
    {
        /// <summary>
        /// Aggregate texture budget of 320 MiB (335544320 bytes) across every uploaded map.
        /// </summary>
        internal const long MaximumBytes=335544320L;
        /// <summary>
        /// Alias lookup with ordinal, case-sensitive keys; a duplicate alias makes Add throw during
        /// upload.
        /// </summary>
        private readonly Dictionary<string,Profile> _names=new(StringComparer.Ordinal);
        private readonly Dictionary<string,Profile> _ids=new(StringComparer.Ordinal);
        /// <summary>
        /// Textures in upload order: entry i belongs to profile i/4, and slot i%4 supplies Color,
        /// Normal, Arm and Height in turn.
        /// </summary>
        private readonly List<Texture2D> _textures=new();
        private bool _disposed;
        internal Definition? Source{get;private set;}
        internal int MapCount=>Source?.MapCount??0;
        public long Bytes{get;private set;}
        public Profile? Find(string materialName)=>_names.GetValueOrDefault(materialName);
        public Profile? FindId(string id)=>_ids.GetValueOrDefault(id);
        /// <summary>
        /// A second call throws, so the definition cannot change after uploads have begun.
        /// </summary>
        internal void Initialize(Definition definition){ObjectDisposedException.ThrowIf(_disposed,this);
            if(Source!=null)throw new InvalidOperationException("Surface library is already initialized.");
            Source=definition;}
        internal static Definition ReadDefinition(IBoundedContentProvider provider
            ,IndependentPalaceMeasuredAssets.Reference reference,CancellationToken token)
        {token.ThrowIfCancellationRequested();
            // The manifest read is limited to 256 KiB and checked against the reference's Sha256.
            byte[] bytes=IndependentPalaceImportedAssetManifest.Verified(provider,reference.Path,reference.Sha256,256*1024,default);
            token.ThrowIfCancellationRequested();
            return Parse(bytes);}
        private static float Number(JsonElement profile,string name,float minimum,float maximum)
        {float one=profile.GetProperty(name).GetSingle();
            // The finiteness test rejects NaN and infinities, which the range comparisons alone
            // would not catch.
            if(!float.IsFinite(one)||one<minimum||one>maximum)
                throw new InvalidDataException("Invalid surface factor: "+name);
            return one;}
        /// <summary>
        /// As an iterator, none of these checks runs until the caller first advances the
        /// enumerator.
        /// </summary>
        internal IEnumerable<bool> UploadMap(GraphicsDevice device,PreparedMap prepared)
        {ObjectDisposedException.ThrowIf(_disposed,this);
            // The index must equal the count of textures already created, so maps arrive as 0, 1,
            // 2, … with no gaps or repeats.
            if(Source==null||prepared.Index!=_textures.Count
                ||prepared.Index>=Source.MapCount)
                throw new InvalidOperationException("Surface maps must upload in package order.");
            IndependentPalacePreparedTexture.Info info=prepared.Texture.Description;
            // Subtracting from the budget avoids overflowing Bytes; for example, with 300 MiB
            // used, a 30 MiB map fails because 30 > 20.
            if(info.Bytes<0||info.Bytes>MaximumBytes-Bytes)
                throw new InvalidDataException("Surface maps exceed their aggregate texture budget.");
            // Rounds down to the group's first map; for example, index 6 gives 4.
            int first=prepared.Index/4*4;
            if(prepared.Index%4!=0&&(info.Width!=_textures[first].Width
                ||info.Height!=_textures[first].Height))
                throw new InvalidDataException("Coherent surface maps must share identical dimensions.");
            _textures.Add(new(device,info.Width,info.Height,info.Levels>1,info.Format));
            // The budget is charged once the texture is allocated, before its contents are
            // written.
            Bytes+=info.Bytes;
            yield return true;
            foreach(bool step in prepared.Texture.Upload(_textures[^1]))yield return step;
            // Only the group's fourth map completes a profile; for example, index 7 builds profile
            // 1 from textures 4 through 7.
            if(prepared.Index%4!=3)yield break;
            ProfileDefinition definition=Source.Profiles[prepared.Index/4];
            Profile profile=new(definition.Id,definition.SpanMetres,definition.HeightMetres
                ,definition.NormalScale,definition.RoughnessScale,definition.AoStrength
                ,definition.Tint,_textures[first],_textures[first+1],_textures[first+2]
                ,_textures[first+3],definition.StochasticTiling);
            _ids.Add(profile.Id,profile);
            // The id is registered before the aliases, so a duplicate alias leaves the profile
            // findable by id only.
            foreach(string alias in definition.Names)_names.Add(alias,profile);}
        /// <summary>
        /// Repeated calls return early, so textures are disposed only once.
        /// </summary>
        public void Dispose(){if(_disposed)return;_disposed=true;
            foreach(Texture2D texture in _textures)texture.Dispose();
            _textures.Clear();_names.Clear();_ids.Clear();Bytes=0;Source=null;}
        internal sealed record ProfileDefinition(string Id,IReadOnlyList<string> Names,float SpanMetres
            ,float HeightMetres,float NormalScale,float RoughnessScale,float AoStrength,Vector3 Tint
            ,IReadOnlyList<IndependentPalaceMeasuredAssets.Reference> Maps,bool StochasticTiling=true);
        internal sealed record Definition(IReadOnlyList<ProfileDefinition> Profiles)
        {internal int MapCount=>Profiles.Count*4;}
        internal sealed record PreparedMap(int Index,IndependentPalacePreparedTexture Texture);
        internal sealed record Profile(string Id,float SpanMetres,float HeightMetres
            ,float NormalScale,float RoughnessScale,float AoStrength,Vector3 Tint,Texture2D Color
            ,Texture2D Normal,Texture2D Arm,Texture2D Height,bool StochasticTiling=true);
    }
}
