/*
 * Shows a modal companion window that fetches a companion's status from the server, displays it,
 * and lets the owner edit commands, pickup categories and item include/exclude lists before
 * sending them back. Open resets everything and sends a query, and Receive takes in snapshots.
 * Update handles timing, keyboard and mouse. Draw renders whichever page is active. The edits live
 * in a draft copy of the preferences, compared against the last snapshot to decide whether changes
 * are pending. Layout rebuilds the clickable control rectangles each frame from a 920×690 design
 * space, and both hit testing and drawing look controls up by string id.
 */
using RenraDex.Core.Companions;
using RenraDex.Core.Models.Items;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace RenraDex.Game.UI;public sealed class CompanionStatusWindow{
/// <summary>
/// _age times out the pending query or save, while _refresh drives the periodic re-query; Request
/// resets both. _scale and _origin map design coordinates to the screen.
/// </summary>
readonly Theme _theme;readonly System.Action<byte[]>_send;CompanionStatusSnapshot? _state;uint _uid,_owner;int _page=0,_filterTab=0,_filterScroll=0,_searchScroll=0;bool _focusSearch,_dirty,_saving,_queryPending;float _age,_refresh,_scale=1;
/// <summary>
/// _controls is rebuilt by Layout and must contain every id that Draw passes to Button, or the
/// dictionary lookup throws.
/// </summary>
readonly Dictionary<string,Rectangle>_controls=new();CompanionPreferences _draft=new();string _name="",_search="",_message="",_pressed="";MouseState _mouse;KeyboardState _keys;Point _pressOrigin;ItemTypeData[]_matches=System.Array.Empty<ItemTypeData>();Vector2 _origin;Rectangle _viewport;
public bool IsVisible{get;private set;}public bool IsDirty=>_dirty;public uint CompanionUID=>_uid;public bool Waiting=>_saving||_queryPending;public Rectangle Bounds=>R(0,0,920,690);
public CompanionStatusWindow(Theme theme,System.Action<byte[]>send){_theme=theme;_send=send;}
/// <summary>
/// Clears the draft, search, scrolls and flags so nothing carries over from a previous companion.
/// It also records the current mouse and keyboard state so a held key or button is not read as a
/// fresh press.
/// </summary>
public void Open(uint uid,uint ownerUid,string name,Rectangle viewport){_uid=uid;_owner=ownerUid;_name=name;_state=null;_draft=new();_page=_filterTab=_filterScroll=_searchScroll=0;_search=_pressed="";_matches=System.Array.Empty<ItemTypeData>();_focusSearch=_dirty=_saving=false;_age=_refresh=0;_mouse=Mouse.GetState();_keys=Keyboard.GetState();IsVisible=true;_message="Loading companion status…";Layout(viewport);Request();}
public void Close(){IsVisible=false;_focusSearch=false;_pressed="";}
/// <summary>
/// Snapshots for another companion or owner are dropped. A save is judged successful only if the
/// returned preferences equal the draft. The draft is replaced only when there are no pending
/// edits, so a refresh never overwrites unsaved changes.
/// </summary>
public void Receive(CompanionStatusSnapshot state){if(!IsVisible||state.UID!=_uid||state.OwnerUID!=_owner)return;if(_saving){var same=Same(_draft,state.Preferences);_message=same?"Companion settings saved.":"Settings were not saved. Review and try again.";_dirty=!same;_saving=false;}_state=state;_queryPending=false;_age=_refresh=0;if(!_dirty)_draft=state.Preferences.Copy();if(_message=="Loading companion status…")_message="Settings are saved for your next session.";Layout(_viewport);}
/// <summary>
/// The item lists are compared in order, so the same ids in a different order count as a change.
/// </summary>
static bool Same(CompanionPreferences a,CompanionPreferences b)=>a.Commands==b.Commands&&a.Categories==b.Categories&&System.Linq.Enumerable.SequenceEqual(a.Include,b.Include)&&System.Linq.Enumerable.SequenceEqual(a.Exclude,b.Exclude);
void Request(){_queryPending=true;_age=_refresh=0;_send(CompanionStatusProtocol.CreateQuery(_uid));}
/// <summary>
/// Converts design units to screen pixels, keeping a minimum size of 1. For example, at scale 1.5
/// with origin (100,50), R(10,20,4,4) gives (115,80,6,6).
/// </summary>
Rectangle R(float x,float y,float w,float h)=>new((int)(_origin.X+x*_scale),(int)(_origin.Y+y*_scale),System.Math.Max(1,(int)(w*_scale)),System.Math.Max(1,(int)(h*_scale)));
/// <summary>
/// Filter reads whichever list the Only collect / Always skip tab selects; SetFilter writes that
/// same list.
/// </summary>
uint[]Filter=>_filterTab==0?_draft.Include:_draft.Exclude;void SetFilter(uint[]ids){if(_filterTab==0)_draft.Include=ids;else _draft.Exclude=ids;Changed();}
/// <summary>
/// Without a loaded snapshot nothing counts as dirty, so Apply stays disabled.
/// </summary>
void Changed(){_dirty=_state!=null&&!Same(_draft,_state.Preferences);_message=_dirty?"Changes pending. Apply to update your companion.":"No changes to save.";Layout(_viewport);}
/// <summary>
/// Matches on a case-insensitive name substring or an exact id string, sorted by name and then id.
/// Whitespace-only input yields no matches.
/// </summary>
void FindItems(){_searchScroll=0;_matches=string.IsNullOrWhiteSpace(_search)?System.Array.Empty<ItemTypeData>():ItemTypeLoader.All.Where(i=>i.Name.Contains(_search.Trim(),System.StringComparison.OrdinalIgnoreCase)||i.ItemID.ToString()==_search.Trim()).OrderBy(i=>i.Name).ThenBy(i=>i.ItemID).ToArray();Layout(_viewport);}
/// <summary>
/// Backspace trims one character, and printable characters are appended up to 40. Other control
/// characters return before the search is rerun.
/// </summary>
public void OnTextInput(char value){if(!IsVisible||!_focusSearch||_saving)return;if(value=='\b'){if(_search.Length>0)_search=_search[..^1];}else if(!char.IsControl(value)&&_search.Length<40)_search+=value;else return;FindItems();}
/// <summary>
/// The scale fits the window within a 12px margin on each side, capped at 1.35. For a 1280×720
/// viewport that gives min(1256/920, 696/690) ≈ 1.009, and the window is centred. The settings-page
/// controls exist only on page 1 with a snapshot loaded. Their add/remove ids carry absolute list
/// indices, so the visible row i maps to i+scroll.
/// </summary>
void Layout(Rectangle viewport){void Add(string id,int x,int y,int w,int h)=>_controls[id]=R(x,y,w,h);_viewport=viewport;_scale=System.Math.Min(1.35f,System.Math.Min((viewport.Width-24)/920f,(viewport.Height-24)/690f));_origin=new(viewport.X+(viewport.Width-920*_scale)/2,viewport.Y+(viewport.Height-690*_scale)/2);_controls.Clear();Add("close",857,20,40,36);Add("overview",28,78,190,36);Add("settings",228,78,230,36);Add("refresh",744,78,152,36);Add("revert",612,628,132,38);Add("apply",760,628,136,38);if(_page!=1||_state==null)return;for(int i=0;i<4;i++)Add("command:"+i,34,166+i*43,280,34);for(int i=0;i<5;i++)Add("category:"+i,34,390+i*39,280,32);Add("include",350,162,260,34);Add("exclude",620,162,266,34);Add("search",350,238,494,34);Add("clearsearch",851,238,36,34);for(int i=0;i<System.Math.Min(4,_matches.Length-_searchScroll);i++)Add("add:"+(i+_searchScroll),812,282+i*37,74,30);Add("clearlist",782,438,104,30);for(int i=0;i<System.Math.Min(4,Filter.Length-_filterScroll);i++)Add("remove:"+(i+_filterScroll),804,482+i*29,82,25);}
/// <summary>
/// A reply not received within 8 seconds clears the waiting flags. While idle and clean, a new
/// query is sent every 3 seconds.
/// </summary>
public void Update(GameTime time,MouseState mouse,KeyboardState keys,Rectangle viewport){if(!IsVisible)return;Layout(viewport);float dt=(float)time.ElapsedGameTime.TotalSeconds;_age+=dt;_refresh+=dt;if(_saving||_queryPending)if(_age>8){_saving=_queryPending=false;_message="No reply received. Use Refresh to try again.";}if(_state!=null&&!_dirty&&!Waiting&&_refresh>=3)Request();
// Keys act on the press edge only, by comparing against last frame's state. Escape first leaves
// the search box and closes the window only on a second press.
if(keys.IsKeyDown(Keys.Escape)&&!_keys.IsKeyDown(Keys.Escape)){if(_focusSearch)_focusSearch=false;else Close();}
if(keys.IsKeyDown(Keys.Tab)&&!_keys.IsKeyDown(Keys.Tab)&&_page==1)_focusSearch=true;
// Ctrl+A empties the search box rather than selecting text.
if(_focusSearch&&keys.IsKeyDown(Keys.A)&&!_keys.IsKeyDown(Keys.A))if(keys.IsKeyDown(Keys.LeftControl)||keys.IsKeyDown(Keys.RightControl)){_search="";FindItems();}
// A click registers on release, and only if the pointer stayed within 5px of the press point and
// is still over the pressed control. Any press focuses the search box exactly when it lands on it.
bool down=mouse.LeftButton==ButtonState.Pressed;if(down&&_mouse.LeftButton!=ButtonState.Pressed){_pressed=_controls.FirstOrDefault(c=>c.Value.Contains(mouse.Position)).Key??"";_pressOrigin=mouse.Position;_focusSearch=_pressed=="search";}if(down)if(System.Math.Abs(mouse.X-_pressOrigin.X)>5||System.Math.Abs(mouse.Y-_pressOrigin.Y)>5)_pressed="";if(!down&&_mouse.LeftButton==ButtonState.Pressed){if(_pressed!=""&&_controls.TryGetValue(_pressed,out var r)&&r.Contains(mouse.Position))Activate(_pressed);_pressed="";}
// Each wheel event scrolls one row regardless of its magnitude, clamped so the last four rows stay
// visible. The previous input is stored afterwards for edge detection, and Layout runs again
// because Activate may have changed the page or the lists.
int wheel=mouse.ScrollWheelValue-_mouse.ScrollWheelValue;if(_page==1&&wheel!=0){if(R(350,280,537,150).Contains(mouse.Position))_searchScroll=System.Math.Clamp(_searchScroll-System.Math.Sign(wheel),0,System.Math.Max(0,_matches.Length-4));if(R(350,476,537,128).Contains(mouse.Position))_filterScroll=System.Math.Clamp(_filterScroll-System.Math.Sign(wheel),0,System.Math.Max(0,Filter.Length-4));}_mouse=mouse;_keys=keys;Layout(viewport);}
/// <summary>
/// Closing, switching tabs and refreshing work without a snapshot; every other action needs one and
/// is ignored while saving. A toggle id's suffix is a bit index, so "command:2" flips bit value 4
/// and "category:0" flips bit value 1.
/// </summary>
void Activate(string id){if(id=="close"){Close();return;}if(id=="overview"||id=="settings"){_page=id=="overview"?0:1;_focusSearch=false;return;}if(id=="refresh"&&!Waiting){Request();return;}if(_state==null||_saving)return;if(id=="revert"){_draft=_state.Preferences.Copy();_filterScroll=0;Changed();return;}if(id=="apply"&&_dirty&&!Waiting){_saving=true;_age=0;_message="Saving companion settings…";_send(CompanionStatusProtocol.CreateConfigure(_uid,_draft));return;}if(id.StartsWith("command:")){_draft.Commands^=(byte)(1<<int.Parse(id[8..]));Changed();}if(id.StartsWith("category:")){_draft.Categories^=(byte)(1<<int.Parse(id[9..]));Changed();}if(id=="include"||id=="exclude"){_filterTab=id=="include"?0:1;_filterScroll=0;}if(id=="clearsearch"){_search="";FindItems();_focusSearch=true;}if(id=="clearlist"){SetFilter(System.Array.Empty<uint>());_filterScroll=0;}
// Duplicates are ignored and each list holds at most 16 ids. After adding, the view scrolls to the
// end: with 7 items the scroll becomes 3.
if(id.StartsWith("add:")){var item=_matches[int.Parse(id[4..])].ItemID;if(Filter.Contains(item))return;if(Filter.Length>=16){_message="Each list can contain up to 16 items.";return;}SetFilter(Filter.Append(item).ToArray());_filterScroll=System.Math.Max(0,Filter.Length-4);}
// Removes by list index, then pulls the scroll back if the list got shorter.
if(id.StartsWith("remove:")){int index=int.Parse(id[7..]);SetFilter(Filter.Where((_,i)=>i!=index).ToArray());_filterScroll=System.Math.Min(_filterScroll,System.Math.Max(0,Filter.Length-4));}}
public void Draw(SpriteBatch batch,Texture2D pixel,FontStashSharp.FontSystem bodyFallback,FontStashSharp.FontSystem titleFallback){
if(!IsVisible)return;var p=_theme.Palette;var normal=Font(false,16);var small=Font(false,13);var title=Font(true,23);
// Dims the whole viewport behind the panel.
batch.Draw(pixel,_viewport,p.ParchmentDark*.78f);ProceduralUI.DrawPanel(batch,pixel,Bounds,p,_theme.PanelEffect,_theme.NoiseTexture,_theme.StainTexture);ProceduralUI.DrawCartouche(batch,pixel,R(270,20,380,42),p,"Companion Status",title,_theme.NoiseTexture,UiIcon.Character);
Button("close","×",UiIcon.Character);Button("overview","Overview",UiIcon.Character,true,_page==0);Button("settings","Commands & pickup",UiIcon.Settings,true,_page==1);Button("refresh","Refresh",UiIcon.Search,!Waiting);
// Until the first snapshot arrives, only the name and status message are shown.
if(_state==null){Text(_name,42,153,true,800,title);Text(_message,42,213,false,1000);Text("Your companion's details are requested from the server.",42,248,false,800,small);}
else if(_page==0){Slot(28,136,330,460);Slot(376,136,520,460);Text(_state.Name,46,154,true,294,title);Text($"Level {_state.Level}",46,194);Text("Bond",46,236,true,1000);Text($"{_state.Bond} / 100",243,236,false,1000);var bar=R(46,265,292,10);batch.Draw(pixel,bar,p.GoldDeep*.4f);batch.Draw(pixel,new Rectangle(bar.X,bar.Y,(int)(bar.Width*System.Math.Clamp(_state.Bond/100f,0,1)),bar.Height),p.Gold);Text("Mood",46,292,true,1000);Text(Mood(_state.Mood),188,292,false,150);Text("Current activity",46,329,true,1000);Text(Activity(_state),46,356,false,292);Text("Stats",46,402,true,1000);Text($"Health: {_state.Health:N0} / {_state.MaxHealth:N0}",46,434,false,292);Text($"Basic attack: {_state.MinAttack}–{_state.MaxAttack}",46,466,false,292);Text($"Defense: {_state.Defense:N0}",46,498,false,1000);Text($"Magic defense: {_state.MagicDefense:N0}",46,530,false,1000);
// A skill is unlocked once Bond reaches its RequiredBond. The remaining cooldown is rounded up:
// 12s at 25% shows 3s.
Text("Skills",394,153,true,460,title);for(int i=0;i<_state.Skills.Length;i++){var skill=_state.Skills[i];int y=197+i*94;bool ready=_state.Bond>=skill.RequiredBond;UiIcons.Draw(batch,ready?UiIcon.Buff:UiIcon.Lock,R(394,y,28,28));Text(skill.Name,434,y+2,true,440);Text(ready?skill.CooldownPercent==0?"Ready":$"Cooldown: {System.Math.Ceiling(skill.CooldownSeconds*skill.CooldownPercent/100f)}s":$"Unlocks at Bond {skill.RequiredBond}",434,y+29,false,425,small);Text($"{Effect(skill)}  ·  {skill.CooldownSeconds}s cooldown",434,y+53,false,425,small);var div=R(394,y+81,482,1);ProceduralUI.DrawDivider(batch,pixel,div.X,div.Y,div.Width,p);}}
else{Slot(28,136,296,460);Slot(340,136,556,460);Text("Behaviors",40,141,true,1000);string[] labels={"Follow owner","Hunt monsters","Collect items","Butcher corpses"};UiIcon[]icons={UiIcon.Character,UiIcon.Skills,UiIcon.Storage,UiIcon.Cooking};for(int i=0;i<4;i++)Button("command:"+i,((_draft.Commands&(1<<i))!=0?"On  ·  ":"Off  ·  ")+labels[i],icons[i],!_saving,(_draft.Commands&(1<<i))!=0);Text((_draft.Commands&1)==0?"Follow is off: all behaviors are paused.":"Active while following your character.",40,345,true,272,small);
Text("Pickup categories",40,365,true,1000);string[] cat={"Silver","Materials","Food & potions","Equipment","Other items"};for(int i=0;i<5;i++)Button("category:"+i,((_draft.Categories&(1<<i))!=0?"Collect  ·  ":"Skip  ·  ")+cat[i],i==0?UiIcon.Gold:UiIcon.Inventory,!_saving,(_draft.Categories&(1<<i))!=0);
// The search field's caret and underline appear only while it has focus.
Text("Item filters",354,141,true,1000);Button("include",$"Only collect ({_draft.Include.Length})",UiIcon.Storage,!_saving,_filterTab==0);Button("exclude",$"Always skip ({_draft.Exclude.Length})",UiIcon.Lock,!_saving,_filterTab==1);Text(_filterTab==0?"Empty list allows every item in the selected categories.":"Skipped items take priority over the Only collect list.",354,207,false,534,small);Slot(350,238,494,34);if(_focusSearch)batch.Draw(pixel,R(352,269,489,2),p.Gold);Text(_search.Length==0?"Search an item by name…":_search+(_focusSearch?"|":""),360,246,_search.Length==0,474,small);Button("clearsearch","×",UiIcon.Search);
if(_search.Length==0)Text("Search, then add an exact item to this list.",360,291,true,427,small);else if(_matches.Length==0)Text("No matching items.",360,291,true,420,small);
// Add is disabled for items already in the active list, which matches the duplicate check in
// Activate.
for(int i=0;i<System.Math.Min(4,_matches.Length-_searchScroll);i++){var item=_matches[i+_searchScroll];Text(item.Name,360,288+i*37,false,338,small);Text(item.ItemID.ToString(),710,288+i*37,true,90,small);Button("add:"+(i+_searchScroll),"Add",UiIcon.Storage,!_saving&&!Filter.Contains(item.ItemID));}
Text($"Selected items ({Filter.Length}/16)",354,444,true,1000);Button("clearlist","Clear",UiIcon.Storage,!_saving&&Filter.Length!=0);if(Filter.Length==0)Text(_filterTab==0?"No item restriction.":"No items excluded.",360,488,false,420,small);
// Ids with no known item type are shown as "Item <id>".
for(int i=0;i<System.Math.Min(4,Filter.Length-_filterScroll);i++){uint id=Filter[i+_filterScroll];Text(ItemTypeLoader.GetItemType(id)?.Name??$"Item {id}",360,486+i*29,false,425,small);Button("remove:"+(i+_filterScroll),"Remove",UiIcon.Storage,!_saving);}Text("Scroll either list for more. Silver uses its category only.",354,602,true,534,small);}
// Apply also waits for any pending query, while Revert needs only dirty and not saving.
if(_state!=null&&_page==0)Text("Active commands: "+Commands(_state.ActiveCommands),34,602,true,860,small);Text(_message,34,639,false,560,small);Button("revert","Revert",UiIcon.Settings,_dirty&&!_saving);Button("apply",_saving?"Saving…":"Apply",UiIcon.Settings,_dirty&&!Waiting);
// Any unlisted mood value reads as Content.
static string Mood(byte mood)=>mood switch{1=>"Happy",2=>"Excited",3=>"Worried",4=>"Sad",5=>"Determined",6=>"Curious",_=>"Content"};
// Zero health takes precedence, and then a cleared follow bit, over the reported behavior.
static string Activity(CompanionStatusSnapshot state)=>state.Health==0?"Recovering":(state.ActiveCommands&1)==0?"Waiting for you":state.Behavior switch{1=>"Following",2=>"Attacking",3=>"Defending",4=>"Supporting",5=>"Collecting resources",_=>"Resting"};
// The remaining commands are listed only when bit 0 (follow) is set; otherwise the companion reads
// as Paused.
static string Commands(byte value)=>(value&1)==0?"Paused":string.Join(" · ",new[]{"Follow","Hunt","Collect","Butcher"}.Where((_,i)=>(value&(1<<i))!=0));
static string Effect(CompanionSkillStatus s){var name=s.Effect switch{0=>"Damage",1=>"Healing",2=>"Support",3=>"Weakens enemies",4=>"Shield",_=>"Skill"};return s.DurationSeconds<=0?name:$"{name} for {s.DurationSeconds}s";}
// Font sizes scale with the window but never drop below 10. Measuring a sample string forces any
// failure in the themed font to surface here, so the caller's fallback font system is used
// instead.
FontStashSharp.DynamicSpriteFont Font(bool title,int size){var system=title?_theme.Fonts.TitleFontSystem:_theme.Fonts.BodyFontSystem;try{var font=system.GetFont(System.Math.Max(10,(int)(size*_scale)));font.MeasureString("Companion");return font;}catch(System.Exception){return(title?titleFallback:bodyFallback).GetFont(System.Math.Max(10,(int)(size*_scale)));}}
// Each pass drops two characters and appends an ellipsis, shortening the text by one character
// until it fits the scaled width. Positions are rounded to whole pixels.
void Text(string text,int x,int y,bool muted=false,int width=1000,FontStashSharp.DynamicSpriteFont? font=null){font??=normal;while(text.Length>1&&font.MeasureString(text).X>width*_scale)text=text[..^2]+"…";font.DrawText(batch,text,new Vector2(System.MathF.Round(_origin.X+x*_scale),System.MathF.Round(_origin.Y+y*_scale)),muted?p.Gold:p.InkDark);}
// Disabled overrides everything. Being selected or currently held both draw as pressed, and hover
// uses the mouse position saved at the end of Update.
ProceduralUI.ButtonState StateOf(string id,bool enabled=true,bool selected=false)=>!enabled?ProceduralUI.ButtonState.Disabled:selected||_pressed==id?ProceduralUI.ButtonState.Pressed:_controls[id].Contains(_mouse.Position)?ProceduralUI.ButtonState.Hover:ProceduralUI.ButtonState.Normal;
void Button(string id,string label,UiIcon icon,bool enabled=true,bool selected=false)
{
// These two small controls are drawn as a plain button with a centred text glyph instead of an
// icon button.
if(id=="close"||id=="clearsearch")
{
var rect=_controls[id];ProceduralUI.DrawButton(batch,pixel,rect,p,StateOf(id,enabled,selected));
var size=normal.MeasureString(label);normal.DrawText(batch,label,new Vector2(System.MathF.Round(rect.Center.X-size.X/2),System.MathF.Round(rect.Center.Y-size.Y/2)),p.InkDark);
return;
}
ProceduralUI.DrawIconButton(batch,pixel,_controls[id],p,StateOf(id,enabled,selected),icon,label,normal);
}
void Slot(int x,int y,int w,int h)=>ProceduralUI.DrawSlot(batch,pixel,R(x,y,w,h),p,_theme.NoiseTexture);}
}
