/*
 * Uploads a prepared effect template to the GPU one bounded step per UploadNext call. Each step
 * either finalizes one layer's texture or uploads one submodel mesh, then returns false. The call
 * returns true once every layer is done. The private cursor fields keep the position between
 * calls, so the caller keeps calling the same instance until it reports completion.
 */
using RenraDex.Game.Rendering.Effects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
namespace RenraDex.Game.Rendering;

/// <summary>Persistent spawn work between two bounded upload slices.</summary>
internal sealed class PreparedEffectTemplate
{
    public EffectTemplate Template = null!;
    public List<PreparedEffectLayer> Layers = [];

    private int _layer;
    private int _model;
    private int _mesh;
    private bool _textureUploaded;

    public bool UploadNext(ModelResourceManager resources)
    {
        while (_layer < Layers.Count)
        {
            var layer = Layers[_layer];
            if (!_textureUploaded)
            {
                layer.Layer.Texture = resources.FinalizeEffectTexture(layer.TextureKey, layer.Texture!);
                // Cleared after finalizing so the template no longer holds the CPU payload; the
                // texture flag below keeps this step from running twice for a layer.
                layer.Texture = null;
                _textureUploaded = true;
                return false;
            }
            while (_model < layer.Layer.SubModels.Count)
            {
                var submodel = layer.Layer.SubModels[_model];
                if (_mesh < submodel.Meshes.Count)
                {
                    resources.C3Loader.UploadPreparedEffectMesh(submodel.Meshes[_mesh++]);
                    return false;
                }
                _mesh = 0;
                _model++;
            }
            // Reset for the next layer; the inner loop has already set _mesh back to zero.
            _textureUploaded = false;
            _model = 0;
            _layer++;
        }
        return true;
    }

    public void DisposeModels()
    {
        foreach (var layer in Layers)
        {
            foreach (var submodel in layer.Layer.SubModels) submodel.Dispose();
        }
    }
}

/// <summary>One inactive layer with immutable CPU texture payloads and shared meshes.</summary>
internal sealed class PreparedEffectLayer
{
    public EffectLayerData Layer = null!;
    public string? TextureKey;
    public PreparedTextureData? Texture;
}
