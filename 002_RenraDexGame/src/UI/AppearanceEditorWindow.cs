/*
 * Runs a salon screen where the player previews hairstyles and hair colours on a private portrait
 * before asking to save one. Open builds two synthetic actors (the large preview and a reusable
 * thumbnail model) and the list of styles, then calls Select. After that, each frame is expected
 * to call Update for input, PreparePortraits to render into off-screen targets, and Draw to
 * compose the panel. A save request goes out through the injected callback, and its answer arrives
 * in ReceiveReply. Close releases every render target and actor registration but keeps the
 * renderer for the next Open.
 */
using RenraDex.Core;
using RenraDex.Core.Models.Entities;
using RenraDex.Core.Modern;
using RenraDex.Game.Rendering;
using RenraDex.Game.Rendering.ModernAssets;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace RenraDex.Game.UI;

/// <summary>The reference salon viewer: a private, rotatable portrait of the resolved body, with
/// hairstyle/color grids, local pricing, and the authority's verdict. The portrait uses a dedicated
/// actor, so the player in the world is never posed. Each hairstyle has one thumbnail (rendered on
/// first use and then cached); the preview re-resolves exact state on every selection.</summary>
public sealed class AppearanceEditorWindow : IDisposable
{
  /// <summary>
  /// Parallel to ColorNames: chip index i stands for hair IDs whose hundreds digit is i+3. For
  /// example, White (index 1) covers IDs 400 to 499.
  /// </summary>
  private static readonly Color[] Colors =
  [
    new(45,38,32),new(235,234,216),new(160,63,42),new(228,202,138),new(103,124,55),
    new(64,133,170),new(125,63,145)
  ];
  private static readonly string[] ColorNames = ["Black","White","Red","Blond","Green","Blue","Purple"];
  private const uint PreviewUid = uint.MaxValue - 32;
  private const uint ThumbnailUid = uint.MaxValue - 33;
  private readonly GraphicsDevice _device;
  private readonly Theme _theme;
  private readonly Action<ushort> _save;
  private SkinnedModelRenderer _renderer;
  private ModernPlayerAppearanceRenderer _players;
  private ModernAppearanceSnapshot _source;
  private ModernAppearanceSnapshot _previewSnapshot;
  private ModernAppearanceSnapshot _thumbSnapshot;
  private Player _preview;
  private Player _thumb;
  private RenderTarget2D _portrait;
  private RenderTarget2D _thumbnailTarget;
  private readonly Dictionary<int,RenderTarget2D> _thumbnails = [];
  /// <summary>
  /// Distinct style numbers (hair % 100) in the order they first appear in _available. Grid cells,
  /// thumbnails and scrolling are all indexed by this array.
  /// </summary>
  private int[] _styles = [];
  /// <summary>
  /// Position in _styles of the next style still waiting for a thumbnail. Thumbnails are built one
  /// style at a time, in order.
  /// </summary>
  private int _thumbnailIndex;
  private ushort[] _available = [];
  private int _scroll;
  /// <summary>
  /// Bumped on every selection so each preview snapshot carries a new revision.
  /// </summary>
  private ulong _revision;
  private float _yaw, _zoom = 1f, _scale = 1f;
  private Vector2 _origin;
  private MouseState _previousMouse;
  private KeyboardState _previousKeys;
  private bool _dragging, _waiting, _previewReady, _renderFailed;
  private ushort _original, _selected;
  private uint _money;
  private float _waitSeconds;
  private string _message = "";
  public bool IsVisible { get; private set; }
  public ushort SelectedHair => _selected; public bool PreviewReady => _previewReady;
  public int ThumbnailCount => _thumbnails.Count;

  public AppearanceEditorWindow(GraphicsDevice device,Theme theme,Action<ushort> save)
  { _device=device;_theme=theme;_save=save; }

  public bool Open(Player player,ModernAppearanceSnapshot appearance,
    ModernPlayerAppearanceRenderer players)
  {
    Close();
    // Refuses to open for a body with no modern registry entry, or while the player is
    // transformed.
    ModernPlayerBody body=players.Registry.Bodies.FirstOrDefault(b=>b.LegacyBody==player.Body);
    if(body is null || player.TransformationID!=0)return false;
    _available=HairAppearanceCatalog.Available(body);
    if(_available.Length==0)return false;
    _players=players;_source=appearance;
    _original=player.Hair;_money=player.Money;
    // Hair IDs encode colour as hair/100 and style as hair%100. For example, 512 and 412 are both
    // style 12.
    _styles=_available.Select(h=>(int)(h%100)).Distinct().ToArray();
    _selected=HairAppearanceCatalog.ResolveDisplayHair(body,player.Hair);
    // Falls back to the first available ID when the player's current hair can't be shown on this
    // body.
    if(!_available.Contains(_selected))_selected=_available[0];
    _preview=new Player{UID=PreviewUid,Mesh=player.Body,Body=player.Body,Hair=_selected};
    _thumb=new Player{UID=ThumbnailUid,Mesh=player.Body,Body=player.Body};
    _renderer??=new(_device);
    _renderer.DisablePortraitLighting();
    _portrait=new(_device,500,540,false,SurfaceFormat.Color,DepthFormat.Depth24);
    // Resets per-session view state. _renderFailed is cleared here, so reopening is the only way
    // to retry after a render exception.
    _revision=0;_yaw=0;_zoom=1;_scroll=0;_thumbnailIndex=0;_message="";_renderFailed=false;
    _previousMouse=Mouse.GetState();_previousKeys=Keyboard.GetState();IsVisible=true;
    // _selected already holds the value being passed, so the colour group is unchanged and no
    // thumbnails are discarded. The call still builds and registers the first preview snapshot.
    Select(_selected);Layout();return true;
  }

  // A preview session occupies a fixed high synthetic identity (PreviewUid/ThumbnailUid
  // = 0xFFFFFFDF/0xFFFFFFDE); the supplied appearance is the player's live committed state and is
  // retained only for its non-hair slots. Each exact selection gets a fresh revision, making it a
  // clean replacement rather than an edit appended to a previous preview.
  private ModernAppearanceSnapshot Snapshot(uint uid,ushort hair,ulong revision)
    => new(_source.Epoch,uid,1,revision,_source.CatalogRevision,_source.LegacyBody,hair,0,
      _source.BodyAssetId,_source.BodyRevision,_source.BodyProfile,
      [.. _source.Items.Where(i=>i.Slot is not (1 or 4 or 5))]);

  /// <summary>
  /// Ignores IDs this body can't wear, and ignores any change while a save is pending. This keeps
  /// _selected stable until ReceiveReply compares against it.
  /// </summary>
  private void Select(ushort hair)
  {
    if(!_available.Contains(hair)||_waiting)return;
    // Thumbnails are drawn in the current colour, so changing the hundreds digit throws away the
    // cache and the half-built thumbnail, and rendering restarts from style 0.
    if(_selected/100!=hair/100)
    {
      _players?.Remove(ThumbnailUid);
      _thumbnailTarget?.Dispose();_thumbnailTarget=null;
      _thumbSnapshot=null;
      foreach(RenderTarget2D old in _thumbnails.Values)old.Dispose();
      _thumbnails.Clear();_thumbnailIndex=0;
    }
    _selected=hair;_preview.Hair=hair;
    // The preview is marked not ready until PreparePortraits sees the new snapshot drawn, which
    // also disables Save meanwhile.
    _previewReady=false;_message="";
    _previewSnapshot=Snapshot(PreviewUid,hair,++_revision);
    _players.UpdateAppearance(_preview,_previewSnapshot);
  }

  private void Layout()
  {
    PresentationParameters p=_device.PresentationParameters;
    // Fits a 1100×800 design canvas to the back buffer, capped at 1.4×. For 1920×1080: min(1.745,
    // 1.35) gives 1.35, and the 1060×760 panel is centred at origin (244.5, 27).
    _scale=Math.Min(1.4f,Math.Min(p.BackBufferWidth/1100f,p.BackBufferHeight/800f));
    _origin=new((p.BackBufferWidth-1060*_scale)/2,(p.BackBufferHeight-760*_scale)/2);
  }
  private Rectangle R(float x,float y,float w,float h)=>new((int)(_origin.X+x*_scale),(int)(_origin.Y+y*_scale),
    Math.Max(1,(int)(w*_scale)),Math.Max(1,(int)(h*_scale)));
  /// <summary>
  /// Lays out a 4-column grid of 102×120 cells on a 112×132 pitch. Index 5 lands in column 1, row
  /// 1.
  /// </summary>
  private Rectangle Cell(int index)=>R(564+(index%4)*112,150+(index/4)*132,102,120);

  public void Update(GameTime time,MouseState mouse,KeyboardState keys,Player live)
  {
    if(!IsVisible)return;
    Layout();
    // Closes as soon as the live player no longer matches what the portrait was built for: dead,
    // transformed or a different body.
    if(live is null||live.IsDead||live.TransformationID!=0||live.Body!=_source.LegacyBody){Close();return;}
    _money=live.Money;
    // Treats a press as a click only on the frame where the left button goes from up to down.
    bool clicked=mouse.LeftButton==ButtonState.Pressed&&_previousMouse.LeftButton!=ButtonState.Pressed;
    if(keys.IsKeyDown(Keys.Escape)&&!_previousKeys.IsKeyDown(Keys.Escape)){Close();return;}
    // Gives up on a pending save after 10 seconds of accumulated game time, which unlocks the
    // controls again.
    if(_waiting && (_waitSeconds+=(float)time.ElapsedGameTime.TotalSeconds)>10) {_waiting=false;_message="No confirmation received. Please try again.";}
    if(clicked)
    {
      if(R(994,22,42,42).Contains(mouse.Position) || R(744,686,116,44).Contains(mouse.Position)){Close();return;}
      if(!_waiting)
      {
        for(int i=0;i<12;i++)
        {
          int index=_scroll*4+i;
          if(index>=_styles.Length)continue;
          int style=_styles[index];
          // Keeps the current colour if that style exists in it. Otherwise it takes the style's
          // first available colour.
          if(Cell(i).Contains(mouse.Position))Select(
            _available.FirstOrDefault(h=>h%100==style&&h/100==_selected/100,_available.First(h=>h%100==style)));
        }
        for(int color=0;color<7;color++)
          if(R(568+color*62,602,48,40).Contains(mouse.Position))Select((ushort)((color+3)*100+_selected%100));
        if(R(878,686,150,44).Contains(mouse.Position)&&_previewReady&&_selected!=_original)
        {
          // This silver check only gates sending the request. The reply can still report "money".
          if(_money<AppearanceSalonPolicy.Price(_original,_selected))_message="You don't have enough silver.";
          else {_waiting=true;_waitSeconds=0;_message="Saving…";_save(_selected);}
        }
      }
      _dragging=R(28,100,500,540).Contains(mouse.Position);
    }
    if(mouse.LeftButton!=ButtonState.Pressed)_dragging=false;
    if(_dragging)_yaw+=(mouse.X-_previousMouse.X)*0.012f;
    int wheel=mouse.ScrollWheelValue-_previousMouse.ScrollWheelValue;
    if(wheel!=0)
    {
      if(R(550,134,486,416).Contains(mouse.Position))
        _scroll=Math.Clamp(_scroll - Math.Sign(wheel),0,Math.Max(0,(_styles.Length+3)/4 - 3));
      else if(R(28,100,500,540).Contains(mouse.Position))
        _zoom=Math.Clamp(_zoom+Math.Sign(wheel)*.1f,.75f,1.6f);
    }
    _previousMouse=mouse;_previousKeys=keys;
  }

  public void ReceiveReply(string payload)
  {
    if(!IsVisible||!_waiting)return;
    _waiting=false;
    // Success counts only if the reply names the current selection. The new hair then becomes the
    // baseline for pricing and for the "No changes" state.
    if(payload=="ok:"+_selected.ToString()){_original=_selected;_message="Appearance saved.";return;}
    _message=payload switch {"money"=>"You don't have enough silver.","invalid"=>"This hairstyle is not available.",_=>"Move closer to the stylist and try again."};
  }

  public void PreparePortraits()
  {
    if(!IsVisible||_renderFailed)return;
    // Captures the device's targets, viewport and states so the finally block can hand them back
    // unchanged, even after an exception.
    RenderTargetBinding[] oldTargets=_device.GetRenderTargets();
    Viewport oldViewport=_device.Viewport;
    BlendState oldBlend=_device.BlendState;
    DepthStencilState oldDepth=_device.DepthStencilState;
    RasterizerState oldRaster=_device.RasterizerState;
    try
    {
      // Redraws the preview on every call, so rotation and zoom take effect. Readiness follows
      // whatever the latest attempt reports.
      _previewReady=Render(_preview,_previewSnapshot,_portrait,_yaw,false);
      if(_thumbnailIndex<_styles.Length)
      {
        if(_thumbSnapshot is null)
        {
          int style=_styles[_thumbnailIndex];
          ushort hair=_available.FirstOrDefault(h=>h%100==style&&h/100==_selected/100,
            _available.First(h=>h%100==style));
          _thumb.Hair=hair;
          _thumbSnapshot=Snapshot(ThumbnailUid,hair,1);
          _thumbnailTarget=new(_device,144,160,false,SurfaceFormat.Color,DepthFormat.Depth24,0,
            RenderTargetUsage.PreserveContents);
        }
        if(Render(_thumb,_thumbSnapshot,_thumbnailTarget,0,true))
        {
          // Once a thumbnail is ready, its target moves into the cache and is owned there.
          // Clearing the fields and the registration makes the next call start the next style.
          _thumbnails.Add(_styles[_thumbnailIndex++],_thumbnailTarget);
          _thumbnailTarget=null;_thumbSnapshot=null;_players.Remove(ThumbnailUid);
        }
      }
    }
    catch(Exception ex)
    {
      LogFile.Write("[AppearanceEditor] Portrait failed: "+ex.Message);
      _message="Couldn't load the preview. Close and reopen the editor.";
      // After a failure no more rendering is attempted this session, and Draw keeps showing the
      // loading text.
      _previewReady=false;_renderFailed=true;
    }
    finally
    {
      _device.SetRenderTargets(oldTargets);_device.Viewport=oldViewport;_device.BlendState=oldBlend;
      _device.DepthStencilState=oldDepth;_device.RasterizerState=oldRaster;
    }
  }

  private bool Render(Player actor,ModernAppearanceSnapshot snapshot,RenderTarget2D target,float yaw,bool thumbnail)
  {
    _device.SetRenderTarget(target);
    _device.Clear(_theme.Palette.ParchmentDark);
    _device.DepthStencilState=DepthStencilState.Default;
    // Camera height depends on thumbnail versus portrait and on whether the body ID is 2000 or
    // above.
    float y=thumbnail ? actor.Body>=2000?179:186 : actor.Body>=2000?172:180 ;
    float width=thumbnail?58:90/_zoom;
    // Uses an orthographic view whose height follows the target's aspect ratio. For the 500×540
    // portrait at zoom 1, that is 90 × 97.2.
    _renderer.SetViewProjection(Matrix.CreateLookAt(new(0,y+5,420),new(0,y,0),Vector3.Up),
      Matrix.CreateOrthographic(width,width*target.Height/target.Width,.1f,1500));
    // The result is true only when the draw succeeds and diagnostics report the actor ready. A
    // false result makes the caller try again next call.
    if(!_players.TryDraw(actor,snapshot,_renderer,Vector3.Zero,yaw,1,2,0,PreviewUid)) return false;
    ModernPlayerAppearanceDiagnostics diagnostics=_players.GetDiagnostics(actor.UID);
    return diagnostics is not null && diagnostics.Ready;
  }

  public void Draw(SpriteBatch batch,Texture2D pixel)
  {
    if(!IsVisible)return;
    Layout();
    ThemePalette c=_theme.Palette;
    DynamicSpriteFont normal=_theme.Fonts.Body((int)(17*_scale));var small=_theme.Fonts.Body((int)(14*_scale));
    var title=_theme.Fonts.Title((int)(22*_scale));
    batch.Draw(pixel,new Rectangle(0,0,_device.Viewport.Width,_device.Viewport.Height),Color.Black*.72f);
    ProceduralUI.DrawPanel(batch,pixel,R(0,0,1060,760),c,_theme.PanelEffect,_theme.NoiseTexture,_theme.StainTexture);
    ProceduralUI.DrawCartouche(batch,pixel,R(390,20,280,40),c,"Appearance",title,_theme.NoiseTexture,UiIcon.Appearance);
    Text(_message.Length>0?_message:"Choose your hairstyle and hair color",31,65,small);
    Button(R(994,22,42,42),"×");
    ProceduralUI.DrawSlot(batch,pixel,R(28,100,500,540),c,_theme.NoiseTexture);
    if(_portrait is not null&&_previewReady)batch.Draw(_portrait,R(31,103,494,534),Color.White);
    if(!_previewReady)Text("Loading hairstyle…",160,380,small);
    Text("Drag to rotate · Scroll to zoom",78,650,small,c.Gold);
    Text("Hairstyles",564,108,null,c.Gold);
    Text($"{_styles.Length} available",864,110,small);
    Rectangle d=R(564,138,438,1);ProceduralUI.DrawDivider(batch,pixel,d.X,d.Y,d.Width,c);
    for(int i=0;i<12;i++)
    {
      int index=_scroll*4+i;
      if(index>=_styles.Length)break;
      int style=_styles[index];Rectangle cell=Cell(i);bool selected=style==_selected%100;
      ProceduralUI.DrawSlot(batch,pixel,cell,c,_theme.NoiseTexture);
      // The selected style gets a strong highlight and a hovered cell a faint one. Hover is read
      // from the mouse stored by the last Update.
      if(selected||cell.Contains(_previousMouse.Position))
        batch.Draw(pixel,new Rectangle(cell.X+2,cell.Y+2,cell.Width-4,cell.Height-4),
          c.Highlight*(selected?.9f:.4f));
      if(_thumbnails.TryGetValue(style,out RenderTarget2D portrait))
        batch.Draw(portrait,new Rectangle(cell.X+3,cell.Y+3,cell.Width-6,cell.Height-(int)(25*_scale)),Color.White);
      else Text("…",580+(i%4)*112,180+(i/4)*132,normal,c.Gold);
      Text($"Hairstyle {style}",570+(i%4)*112,246+(i/4)*132,small,selected?c.Gold:c.InkDark);
    }
    if(_styles.Length>12)Text("Scroll for more hairstyles",564,552,small,c.Gold);
    Text("Color",564,574,null,c.Gold);
    for(int i=0;i<7;i++)
    {
      // A colour chip fades to 20% when that colour isn't available for the current style.
      bool exists=_available.Contains(checked((ushort)((i+3)*100+_selected%100)));
      Rectangle chip=R(568+i*62,602,48,40);
      ProceduralUI.DrawButton(batch,pixel,chip,c,
        _selected/100==i+3?ProceduralUI.ButtonState.Pressed:State(chip,exists),1);
      batch.Draw(pixel,R(572+i*62,606,40,32),Colors[i]*(exists?1:.2f));
      if(_selected/100==i+3)batch.Draw(pixel,R(568+i*62,646,48,2),c.Gold);
    }
    // Clamped so an ID outside the 300–999 range still picks a name from the seven.
    Text(ColorNames[Math.Clamp(_selected/100-3,0,6)],568,650,small);
    uint price=AppearanceSalonPolicy.Price(_original,_selected);
    Rectangle legend=R(28,676,1000,1);ProceduralUI.DrawDivider(batch,pixel,legend.X,legend.Y,legend.Width,c);
    UiIcons.Draw(batch,UiIcon.Silver,R(32,693,26,26));
    Text(price==0?"No changes":$"Cost: {price:N0} silver",67,697,normal,c.Gold);
    Button(R(744,686,116,44),"Cancel");
    // Matches the click conditions in Update, plus the silver check, so the button looks disabled
    // exactly when a click would do nothing or only show a message.
    bool canSave=!_waiting&&_previewReady&&_original!=_selected&&_money>=price;
    Rectangle save=R(878,686,150,44);
    ProceduralUI.DrawIconButton(batch,pixel,save,c,State(save,canSave),UiIcon.Appearance,
      _waiting?"Saving…":"Save",normal,1);

    void Text(string text,float x,float y,DynamicSpriteFont font=null,Color? color=null)
      =>(font??normal).DrawText(batch,text,new Vector2(_origin.X+x*_scale,_origin.Y+y*_scale),color??c.InkDark);

    void Button(Rectangle r,string text,bool enabled=true)
    {
      ProceduralUI.DrawButton(batch,pixel,r,c,State(r,enabled));
      Vector2 size=normal.MeasureString(text);normal.DrawText(batch,text,
        new Vector2(MathF.Round(r.Center.X-size.X/2),MathF.Round(r.Center.Y-size.Y/2)),c.InkDark*(enabled?1:.42f));
    }
  }

  public void Close()
  {
    IsVisible=false;_waiting=false;_dragging=false;
    // Removes both synthetic actors from the shared appearance renderer so they don't linger after
    // the window closes.
    _players?.Remove(PreviewUid);_players?.Remove(ThumbnailUid);
    _portrait?.Dispose();_portrait=null;
    _thumbnailTarget?.Dispose();_thumbnailTarget=null;
    foreach(RenderTarget2D old in _thumbnails.Values)old.Dispose();
    _thumbnails.Clear();
    _source=null;_previewSnapshot=null;_thumbSnapshot=null;_players=null;
  }
  /// <summary>
  /// Only Dispose frees the skinned renderer, because Close keeps it for the next Open.
  /// </summary>
  public void Dispose(){Close();_renderer?.Dispose();_renderer=null;}

  /// <summary>
  /// Returns Disabled when not enabled. Otherwise it returns Pressed if the mouse is over the
  /// rectangle and held down, Hover if only over it, and Normal otherwise.
  /// </summary>
  private ProceduralUI.ButtonState State(Rectangle r,bool enabled=true)=>enabled?r.Contains(_previousMouse.Position)?_previousMouse.LeftButton==ButtonState.Pressed?ProceduralUI.ButtonState.Pressed:ProceduralUI.ButtonState.Hover:ProceduralUI.ButtonState.Normal:ProceduralUI.ButtonState.Disabled;
}
