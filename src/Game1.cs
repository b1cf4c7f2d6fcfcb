/*
 * Runs the game loop for TalteVan. The constructor sets up a 300×500 window and hands this object
 * to the TalteVan instance. Initialize builds the BasicEffect, the one-texel white texture and the
 * scratch vertex array that TalteVan's drawing code uses through xnagame. Update runs one game
 * step per drawn frame and turns mouse and Escape edges into touch and key events. Draw paints
 * only when the step set repaintScreen. Render states and the full-screen clip are reset before
 * each step and each paint.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace TalteVan
{
    /// <summary>
    /// The XNA game that hosts TalteVan: it owns the graphics device and the
    /// drawing state the game paints with, runs one game step a frame, and feeds
    /// the mouse as the touch screen and Escape as the phone's Back key.
    /// </summary>
    public class Game1 : Game
    {
        /// <summary>
        /// Key code sent to mrp_keyPressed and mrp_keyReleased for both Escape and the gamepad Back
        /// button.
        /// </summary>
        public const int BACK_KEY = 64;

        public GraphicsDeviceManager graphics;
        public BasicEffect basicEffect;
        /// <summary>
        /// Scratch vertices shared by the TalteVan primitives. There are five slots because
        /// gfx_drawRect repeats its first corner to close the outline.
        /// </summary>
        public VertexPositionColorTexture[] vertices;
        public Rectangle clipRectangle;
        /// <summary>
        /// One white texel. Untextured primitives bind it so that the vertex colour alone sets the
        /// pixel.
        /// </summary>
        public Texture2D tex;
        public TalteVan tv;

        private RasterizerState rasterizerState;
        /// <summary>
        /// Starts true so that the first Update runs a game step before any Draw has happened.
        /// </summary>
        private bool drawCalled = true;
        private bool mouseDown;
        private bool backDown;
        private int mouseX, mouseY;

        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            graphics.PreferredBackBufferWidth = 300;
            graphics.PreferredBackBufferHeight = 500;
            graphics.PreferredDepthStencilFormat = DepthFormat.None;
            graphics.PreferHalfPixelOffset = true;
            graphics.SupportedOrientations = TalteVan.mrp_getSupportedOrientations();
            IsFixedTimeStep = false;
            IsMouseVisible = true;
            Window.Title = "TalteVan";
            tv = new TalteVan();
            tv.xnagame = this;
            tv.p_startTimeMS = DateTime.Now.Ticks;
            tv.mrp_preinits();
            // Focus changes reach the game only after it has started (runko_state above 0) and
            // while it is not exiting.
            Activated += (sender, args) => { if (tv.runko_state > 0 && !tv.p_exitrunko) tv.showNotify(); };
            Deactivated += (sender, args) => { if (tv.runko_state > 0 && !tv.p_exitrunko) tv.hideNotify(); };
            Exiting += (sender, args) => tv.mrp_exitRunko();
        }

        protected override void Initialize()
        {
            base.Initialize();
            basicEffect = new BasicEffect(GraphicsDevice);
            basicEffect.TextureEnabled = true;
            basicEffect.VertexColorEnabled = true;
            basicEffect.World = Matrix.Identity;
            basicEffect.View = Matrix.Identity;
            // Maps x from 0 to 300 and y from 0 to 500 with y growing downward, matching
            // TalteVan's screen coordinates.
            basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0.5f, 300.5f, 500.5f, 0.5f, 0f, 1f);
            rasterizerState = new RasterizerState { CullMode = CullMode.None, ScissorTestEnable = true };
            vertices = new VertexPositionColorTexture[5];
            tex = new Texture2D(GraphicsDevice, 1, 1);
            tex.SetData(new uint[] { uint.MaxValue });
            setRenderStates();
            tv.mrp_initSize(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight);
        }

        private void setRenderStates()
        {
            GraphicsDevice.BlendState = BlendState.AlphaBlend;
            GraphicsDevice.SamplerStates[0] = SamplerState.LinearClamp;
            GraphicsDevice.RasterizerState = rasterizerState;
            GraphicsDevice.DepthStencilState = DepthStencilState.None;
            GraphicsDevice.Textures[0] = tex;
            // Resets the recorded clip and the scissor to the full screen, so a clip left by the
            // last step or paint does not carry over.
            clipRectangle = new Rectangle(0, 0, 300, 500);
            gfx_setClip(0, 0, 300, 500);
        }

        public void gfx_setClip(int x, int y, int w, int h)
        {
            Rectangle screen = new Rectangle(0, 0, GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight);
            // A zero or negative width or height gives an empty scissor, which clips away
            // everything.
            GraphicsDevice.ScissorRectangle = w > 0 && h > 0 ? Rectangle.Intersect(screen, new Rectangle(x, y, w, h)) : Rectangle.Empty;
        }

        protected override void Update(GameTime gameTime)
        {
            if (tv.p_exitrunko)
            {
                Exit();
                return;
            }
            if (tv.runko_state > 0)
                readInput();
            // Allows at most one step per Draw. When the step asks for no repaint, SuppressDraw
            // skips Draw and drawCalled is set again, so the next Update steps anyway.
            if (drawCalled)
            {
                drawCalled = false;
                setRenderStates();
                tv.mrp_runkoMain();
                if (!tv.repaintScreen)
                {
                    SuppressDraw();
                    drawCalled = true;
                }
            }
            base.Update(gameTime);
        }

        private void readInput()
        {
            long ms = tv.p_xna_getCurrentMS();
            if (IsActive)
            {
                MouseState mouse = Mouse.GetState();
                bool down = mouse.LeftButton == ButtonState.Pressed;
                // Edges become touch events for id 0: a new press creates one, movement while held
                // moves it, and a release ends it. A held mouse that does not move sends nothing.
                if (down && !mouseDown)
                    tv.mrp_multitouch_create(0, ms, mouse.X, mouse.Y);
                else if (down && (mouse.X != mouseX || mouse.Y != mouseY))
                    tv.mrp_multitouch_move(0, ms, mouse.X, mouse.Y);
                else if (!down && mouseDown)
                    tv.mrp_multitouch_release(0, ms);
                mouseDown = down;
                mouseX = mouse.X;
                mouseY = mouse.Y;
            }
            bool back = Keyboard.GetState().IsKeyDown(Keys.Escape) || GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed;
            // Only changes of the Back state are sent, so holding Escape gives one press and one
            // release.
            if (back && !backDown)
                tv.mrp_keyPressed(BACK_KEY);
            else if (!back && backDown)
                tv.mrp_keyReleased(BACK_KEY);
            backDown = back;
        }

        protected override void Draw(GameTime gameTime)
        {
            drawCalled = true;
            if (tv.repaintScreen)
            {
                setRenderStates();
                GraphicsDevice.Clear(Color.Black);
                foreach (EffectPass pass in basicEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    tv.p_realPaint();
                }
                tv.repaintScreen = false;
            }
            base.Draw(gameTime);
        }
    }
}
