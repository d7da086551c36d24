/*
 * Shows the player's characters as a selectable list and, on Enter, sends a set-location action
 * for the highlighted one and records its UID and name on the game client. The list fills from
 * hero-info messages that the client raises only between LoadContent, which subscribes, and
 * UnloadContent, which unsubscribes. When the client reports that a character must be created, the
 * list is replaced by a single block and Enter only changes the status message. Keys act on the
 * frame they go down, compared with the previous frame's keyboard state, and Escape pops the scene
 * in every state.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using RenraDex.Core.Network.Connection;
using RenraDex.Core.Network.Handlers;
using RenraDex.Core.Network.Packets;

namespace RenraDex.Game.Scenes;

public class CharacterSelectScene : Scene
{
    private readonly GameClient _gameClient;
    private readonly NetworkManager _network;
    /// <summary>
    /// Grows by one entry per hero-info message; this class never removes or de-duplicates entries,
    /// so a UID received twice is listed twice.
    /// </summary>
    private readonly List<CharacterInfo> _characters = new();
    /// <summary>
    /// Index into _characters, starting at 0 and kept within 0..Count-1 by the Up/Down clamps.
    /// </summary>
    private int _selectedIndex;
    private KeyboardState _previousKeyState;
    private string _statusMessage = "Select a character";

    public class CharacterInfo
    {
        public uint UID { get; set; }
        public string Name { get; set; } = "";
        public ushort Level { get; set; }
        public byte Class { get; set; }
        public uint Mesh { get; set; }
        
        /// <summary>
        /// Maps the class byte to a display name; any value other than 10, 20, 40 or 100 yields
        /// "Unknown".
        /// </summary>
        public string ClassName => Class switch
        {
            10 => "Trojan",
            20 => "Warrior",
            40 => "Archer",
            100 => "Taoist",
            _ => "Unknown"
        };
    }

    public CharacterSelectScene(Game1 game, GameClient gameClient, NetworkManager network)
        : base(game)
    {
        _gameClient = gameClient;
        _network = network;
    }

    public override void LoadContent()
    {
        base.LoadContent();

        _gameClient.OnHeroInfo += OnHeroInfoReceived;
    }

    public override void UnloadContent()
    {
        _gameClient.OnHeroInfo -= OnHeroInfoReceived;
        base.UnloadContent();
    }

    /// <summary>
    /// Copies the message fields into a new entry and appends it, then reports the new count; a
    /// second message gives "Found 2 character(s)".
    /// </summary>
    private void OnHeroInfoReceived(MsgHeroInfo heroInfo)
    {
        _characters.Add(new CharacterInfo
        {
            UID = heroInfo.UID,
            Name = heroInfo.Name,
            Level = heroInfo.Level,
            Class = heroInfo.Class,
            Mesh = heroInfo.Mesh,
        });
        
        _statusMessage = $"Found {_characters.Count} character(s)";
    }

    public override void OnEnter()
    {
        base.OnEnter();
        
        if (_gameClient.RequiresCharacterCreation)
        {
            _statusMessage = "No characters found. Press Enter to create a new character.";
        }
    }

    public override void Update(GameTime gameTime)
    {
        var currentState = Keyboard.GetState();

        // The creation-required state takes precedence, so navigation is ignored even if
        // characters were received.
        if (_gameClient.RequiresCharacterCreation)
        {
            if (IsKeyPressed(Keys.Enter, currentState))
            {
                _statusMessage = "Character creation not available from this screen.";
            }
        }
        else if (_characters.Count > 0)
        {
            // Only one of Up, Down, Enter or C is handled per frame, checked in that order.
            if (IsKeyPressed(Keys.Up, currentState))
            {
                // Both ends are clamped, so Up on the first entry and Down on the last leave the
                // selection where it is; with 3 entries, Down from index 2 gives Min(2, 3) = 2.
                _selectedIndex = Math.Max(0, _selectedIndex - 1);
            }
            else if (IsKeyPressed(Keys.Down, currentState))
            {
                _selectedIndex = Math.Min(_characters.Count - 1, _selectedIndex + 1);
            }
            else if (IsKeyPressed(Keys.Enter, currentState))
            {
                SelectCharacter(_characters[_selectedIndex]);
            }
            else if (IsKeyPressed(Keys.C, currentState))
            {
                _statusMessage = "Character creation not available from this screen.";
            }
        }
        
        // Checked after the state branches, so Escape also works with an empty list.
        if (IsKeyPressed(Keys.Escape, currentState))
        {
            this.Game.SceneManager.PopScene();
        }

        // Stored last, so every IsKeyPressed call in this frame compares against the same previous
        // state.
        _previousKeyState = currentState;
    }

    private bool IsKeyPressed(Keys key, KeyboardState currentState)
    {
        // True only on the frame the key changes from up to down; holding the key does not repeat.
        return currentState.IsKeyDown(key) && !_previousKeyState.IsKeyDown(key);
    }

    private void SelectCharacter(CharacterInfo character)
    {
        _statusMessage = $"Entering world as {character.Name}...";
        
        // Sends the set-location action for the chosen UID with zero for the three remaining
        // arguments, then stores the identity on the shared client.
        _network.SendRaw(MsgAction.CreateSetLocation(character.UID, 0, 0, 0).ToBytes());
        _gameClient.PlayerUID = character.UID;
        _gameClient.PlayerName = character.Name;
    }

    public override void Draw(GameTime gameTime, SpriteBatch spriteBatch)
    {
        spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);

        var viewport = Game.GraphicsDevice.Viewport;
        var pixel = Game.Pixel;
        int dialogWidth = 400;
        int dialogHeight = 400;
        // Centres the 400x400 dialog; on an 800x600 viewport its corner is at (200, 100).
        int dialogX = (viewport.Width - dialogWidth) / 2;
        int dialogY = (viewport.Height - dialogHeight) / 2;

        spriteBatch.Draw(pixel, new Rectangle(dialogX, dialogY, dialogWidth, dialogHeight), Color.DarkSlateGray);
        
        spriteBatch.Draw(pixel, new Rectangle(dialogX, dialogY, dialogWidth, 40), Color.DarkGoldenrod);
        
        int listY = dialogY + 60;
        int buttonHeight = 50;
        
        if (_gameClient.RequiresCharacterCreation)
        {
            spriteBatch.Draw(pixel, new Rectangle(dialogX + 20, listY, dialogWidth - 40, buttonHeight), Color.DarkGreen);
        }
        else
        {
            // At most five rows are drawn, 60 pixels apart (50 high plus a 10 gap); entries past
            // index 4 can still be selected but are not drawn.
            for (int i = 0; i < Math.Min(_characters.Count, 5); i++)
            {
                var charColor = (i == _selectedIndex) ? Color.Gold : Color.Gray;
                spriteBatch.Draw(pixel, new Rectangle(dialogX + 20, listY + i * (buttonHeight + 10), dialogWidth - 40, buttonHeight), charColor);
            }

            int buttonsY = dialogY + dialogHeight - 60;
            spriteBatch.Draw(pixel, new Rectangle(dialogX + 50, buttonsY, dialogWidth - 100, 40), Color.DarkGreen);
        }

        // Half-transparent black strip over the dialog's bottom 25 pixels.
        spriteBatch.Draw(pixel, new Rectangle(dialogX, dialogY + dialogHeight - 25, dialogWidth, 25), Color.Black * 0.5f);

        spriteBatch.End();
    }
}
