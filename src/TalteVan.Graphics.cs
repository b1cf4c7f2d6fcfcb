/*
 * Implements TalteVan's drawing, clipping, option storage, index-table loading and focus handling
 * on top of the XNA device held by xnagame. Each primitive writes xnagame's shared vertex array,
 * or a fresh array for triangle strips. It then binds an image texture or the white texel and
 * issues one DrawUserPrimitives call, so untextured colour comes from cFgColor. Colours arrive as
 * ARGB ints and are turned into XNA's packed order by swapping the red and blue bytes,
 * premultiplied by alpha in some blend modes. p_realPaint, called from Game1.Draw, chooses between
 * the wrong-orientation screen, the loading box, and the menu or game paint.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input.Touch;
using System.IO.IsolatedStorage;
namespace TalteVan
{
	
	
	public partial class TalteVan
	{
		/// <summary>
		/// Draws image slot imageindex as one textured quad placed by the alignment. trans picks
		/// one of eight texture-coordinate layouts, and an empty slot draws nothing.
		/// </summary>
		public void gfx_drawImage(int imageindex, int x, int y, int align, int trans)
		{
			int iw;
			int ih;
			Texture2D tex;
			if(p_allImages[imageindex] != null)
			{
				var img = p_allImages[imageindex];
				tex = img.tex;
				switch(trans)
				{
					// Layouts 1, 3, 6 and 7 swap the texture axes, so the quad on screen is as
					// wide as the image is tall.
					case 1:
					case 3:
					case 6:
					case 7:
						ih = img.width;
						iw = img.height;
						break;
					default:
						iw = img.width;
						ih = img.height;
						break;
				}
			}
			else
				return;
				
			
			float x0 = x - gfx_getAlignX(align, iw);
			float y0 = y - gfx_getAlignY(align, ih);
			
			this.xnagame.vertices[0].Position.X = x0;
			this.xnagame.vertices[0].Position.Y = y0;
			
			// Skips quads lying wholly right of or below a fixed 300×500 screen, or wholly left of
			// or above it.
			if (x0 >= 300.0 || y0 >= 500.0)
			return;
			if ((double) x0 + (double) iw < 0.0 || (double) y0 + (double) ih < 0.0)
			return;
			// Corners go top-left, top-right, bottom-left, bottom-right, the order a two-triangle
			// strip needs.
			this.xnagame.vertices[1].Position.X = (float) ((double) x0 + (double) iw);
			this.xnagame.vertices[1].Position.Y = (float) ((double) y0 + 0.0);
			this.xnagame.vertices[2].Position.X = (float) ((double) x0 + 0.0);
			this.xnagame.vertices[2].Position.Y = (float) ((double) y0 + (double) ih);
			this.xnagame.vertices[3].Position.X = (float) ((double) x0 + (double) iw);
			this.xnagame.vertices[3].Position.Y = (float) ((double) y0 + (double) ih);
			
			// t1 and t2 are opposite corners of the image's texture rectangle, so an image can be
			// a region of a larger texture.
			float tx0 = p_allImages[imageindex].t1.X;
			float ty0 = p_allImages[imageindex].t1.Y;
			float tx1 = p_allImages[imageindex].t2.X;
			float ty1 = p_allImages[imageindex].t2.Y;
			// Against the default layout, 2 turns the image half way round, 4 mirrors it left to
			// right and 5 mirrors it top to bottom. Layouts 1, 3, 6 and 7 transpose it with
			// different flips.
			switch (trans)
			{
				case 1:
				this.xnagame.vertices[0].TextureCoordinate.X = tx0;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[1].TextureCoordinate.X = tx0;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[2].TextureCoordinate.X = tx1;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[3].TextureCoordinate.X = tx1;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty0;
				break;
				case 2:
				this.xnagame.vertices[0].TextureCoordinate.X = tx1;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[1].TextureCoordinate.X = tx0;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[2].TextureCoordinate.X = tx1;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[3].TextureCoordinate.X = tx0;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty0;
				break;
				case 3:
				this.xnagame.vertices[0].TextureCoordinate.X = tx1;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[1].TextureCoordinate.X = tx1;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[2].TextureCoordinate.X = tx0;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[3].TextureCoordinate.X = tx0;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty1;
				break;
				case 4:
				this.xnagame.vertices[0].TextureCoordinate.X = tx1;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[1].TextureCoordinate.X = tx0;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[2].TextureCoordinate.X = tx1;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[3].TextureCoordinate.X = tx0;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty1;
				break;
				case 5:
				this.xnagame.vertices[0].TextureCoordinate.X = tx0;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[1].TextureCoordinate.X = tx1;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[2].TextureCoordinate.X = tx0;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[3].TextureCoordinate.X = tx1;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty0;
				break;
				case 6:
				this.xnagame.vertices[0].TextureCoordinate.X = tx0;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[1].TextureCoordinate.X = tx0;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[2].TextureCoordinate.X = tx1;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[3].TextureCoordinate.X = tx1;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty1;
				break;
				case 7:
				this.xnagame.vertices[0].TextureCoordinate.X = tx1;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[1].TextureCoordinate.X = tx1;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[2].TextureCoordinate.X = tx0;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[3].TextureCoordinate.X = tx0;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty0;
				break;
				default:
				this.xnagame.vertices[0].TextureCoordinate.X = tx0;
				this.xnagame.vertices[0].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[1].TextureCoordinate.X = tx1;
				this.xnagame.vertices[1].TextureCoordinate.Y = ty0;
				this.xnagame.vertices[2].TextureCoordinate.X = tx0;
				this.xnagame.vertices[2].TextureCoordinate.Y = ty1;
				this.xnagame.vertices[3].TextureCoordinate.X = tx1;
				this.xnagame.vertices[3].TextureCoordinate.Y = ty1;
				break;
			}
			this.xnagame.graphics.GraphicsDevice.Textures[0] = tex;
			// When bit 16 of the blend mode is set, as in 17 or 18, the image is tinted by
			// cFgColor. Otherwise white leaves the texels unchanged.
			Color color = (p_blendmode & 16) != 0 ? cFgColor : Color.White;
			this.xnagame.vertices[0].Color = color;
			this.xnagame.vertices[1].Color = color;
			this.xnagame.vertices[2].Color = color;
			this.xnagame.vertices[3].Color = color;
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleStrip, this.xnagame.vertices, 0, 2);
		}
		
		public int gfx_getFontHeight(int font)
		{
			// Only the low seven bits pick the font. Ids below 3 have height 0, and id n reads
			// entry 3096 + n - 3 of the 3124-byte p_indexTable1, so ids 3 to 30 fit and the table
			// must be loaded.
			return (font & 0x7F) < 3 ? 0 : p_indexTable1[3096 + ((font & 0x7F) - 3)];
		}
		
		public int gfx_stringWidth(int font, CyrerioString str)
		{
			// Flag 0x2000 upper-cases the text. Clearing it leaves only the font bits for the id
			// test.
			if ((font & 0x2000) != 0)
			{
				font &= ~0x2000;
				str = str.toUpperCase();
			}
			if ((font & 0x7F) >= 3)
			{
				int count = p_bmfont_stringWidth(font & 0x7F, str);
				return count;
			}
			return 0;
		}
		
		public void gfx_drawString(int font, CyrerioString str, int x, int y, int align)
		{
			if (null == str || str.toString() == null)
			return;
			if ((font & 0x2000) != 0)
			{
				font &= ~0x2000;
				str = str.toUpperCase();
			}
			// The flag is already cleared and the string upper-cased here, so gfx_stringWidth
			// measures exactly the text that is drawn.
			x -= gfx_getAlignX(align, gfx_stringWidth(font, str));
			y -= gfx_getAlignY(align, gfx_getFontHeight(font));
			if ((font & 0x7F) >= 3)
			p_bmfont_drawString(font & 0x7F, str, x, y);
		}
		
		public int gfx_getClipX()
		{
			return this.xnagame.clipRectangle.X;
		}
		
		public int gfx_getClipY()
		{
			return this.xnagame.clipRectangle.Y;
		}
		
		public int gfx_getClipW()
		{
			return this.xnagame.clipRectangle.Width;
		}
		
		public int gfx_getClipH()
		{
			return this.xnagame.clipRectangle.Height;
		}
		
		/// <summary>
		/// Records the clip for the getters and p_setSubClip. Game1.gfx_setClip then narrows the
		/// scissor to the back buffer, but the recorded rectangle is not narrowed.
		/// </summary>
		public void gfx_setClip(int x0, int y0, int dx, int dy)
		{
			this.xnagame.clipRectangle.X = x0;
			this.xnagame.clipRectangle.Y = y0;
			this.xnagame.clipRectangle.Width = dx;
			this.xnagame.clipRectangle.Height = dy;
			this.xnagame.gfx_setClip(x0, y0, dx, dy);
		}
		
		/// <summary>
		/// Intersects the requested area with the current clip and saves the old clip in the p_temp
		/// fields. Example: with clip (10, 10, 100, 100), a request of (0, 50, 200, 20) becomes
		/// (10, 50, 100, 20).
		/// </summary>
		public void p_setSubClip(int x, int y, int width, int height)
		{
			// save original clip area state and calculate clip region.
			p_tempClipX = gfx_getClipX();
			p_tempClipY = gfx_getClipY();
			p_tempClipWidth = gfx_getClipW();
			p_tempClipHeight = gfx_getClipH();
			int orgX = p_tempClipX;
			int orgY = p_tempClipY;
			int orgW = p_tempClipWidth;
			int orgH = p_tempClipHeight;
			int resW = x + width;
			int resH = y + height;
			if (x < orgX) x = orgX;
			if (y < orgY) y = orgY;
			if (resW > orgW + orgX) resW = orgW + orgX;
			if (resH > orgH + orgY) resH = orgH + orgY;
			// If the two areas do not overlap, the width or height comes out zero or negative and
			// the scissor clips everything.
			gfx_setClip(x, y, resW - x, resH - y);
		}
		
		public void p_resumeClip()
		{
			// Restores the clip saved by the last p_setSubClip. Only one level is kept, so a
			// second p_setSubClip before this call overwrites the saved clip.
			gfx_setClip(p_tempClipX, p_tempClipY, p_tempClipWidth, p_tempClipHeight);
		}
		
		/// <summary>
		/// Every vertex samples the white texel at (1, 1), so cFgColor alone sets the pixels. A
		/// negative w or h still fills, mirrored, because Game1 turns culling off.
		/// </summary>
		public void gfx_fillRect(int x, int y, int w, int h)
		{
			
			float x2 = x;
			float y2 = y;
			this.xnagame.vertices[0].Position.X = x2;
			this.xnagame.vertices[0].Position.Y = y2;
			this.xnagame.vertices[1].Position.X = x2 + (float) w;
			this.xnagame.vertices[1].Position.Y = y2 + 0.0f;
			this.xnagame.vertices[2].Position.X = x2 + 0.0f;
			this.xnagame.vertices[2].Position.Y = y2 + (float) h;
			this.xnagame.vertices[3].Position.X = x2 + (float) w;
			this.xnagame.vertices[3].Position.Y = y2 + (float) h;
			this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
			for (int ind = 0; ind < 4; ++ind)
			{
				this.xnagame.vertices[ind].Color = this.cFgColor;
				this.xnagame.vertices[ind].TextureCoordinate = Vector2.One;
			}
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleStrip, this.xnagame.vertices, 0, 2);
		}
		
		public void gfx_fillRectGradiant(int x, int y, int w, int h, int c1, int c2)
		{
			float x2 = x;
			float y2 = y;
			this.xnagame.vertices[0].Position.X = x2;
			this.xnagame.vertices[0].Position.Y = y2;
			this.xnagame.vertices[1].Position.X = x2 + (float) w;
			this.xnagame.vertices[1].Position.Y = y2 + 0.0f;
			this.xnagame.vertices[2].Position.X = x2 + 0.0f;
			this.xnagame.vertices[2].Position.Y = y2 + (float) h;
			this.xnagame.vertices[3].Position.X = x2 + (float) w;
			this.xnagame.vertices[3].Position.Y = y2 + (float) h;
			this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
			// The top edge takes c1 and the bottom edge takes c2, so the device blends a vertical
			// gradient. Both colours are opaque from their low 24 bits, ignoring alpha and the
			// blend mode, and the Color constructor takes red first, so no byte swap is needed.
			this.xnagame.vertices[0].Color = this.xnagame.vertices[1].Color = new Microsoft.Xna.Framework.Color((c1 >> 16) & byte.MaxValue, (c1 >> 8) & byte.MaxValue, c1 & byte.MaxValue);
			this.xnagame.vertices[2].Color = this.xnagame.vertices[3].Color = new Microsoft.Xna.Framework.Color((c2 >> 16) & byte.MaxValue, (c2 >> 8) & byte.MaxValue, c2 & byte.MaxValue);
			for (int index = 0; index < 4; ++index)
			{
				this.xnagame.vertices[index].TextureCoordinate = Vector2.One;
			}
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleStrip, this.xnagame.vertices, 0, 2);
		}
		
		public void gfx_drawHLine(int x1, int y, int x2)
		{
			// x2 is exclusive: x1 = 10 and x2 = 15 fill five pixels, 10 to 14.
			this.gfx_fillRect(x1, y, x2 - x1, 1);
		}
		
		public void gfx_drawVLine(int x, int y1, int y2)
		{
			this.gfx_fillRect(x, y1, 1, y2 - y1);
		}
		
		public void gfx_drawRect(int x, int y, int w, int h)
		{			
			float x2 = x;
			float y2 = y;
			// Draws the outline as a four-segment line strip. Vertex 4 repeats vertex 0 to close
			// the rectangle.
			this.xnagame.vertices[0].Position.X = (float) (this.xnagame.vertices[4].Position.X = x2);
			this.xnagame.vertices[0].Position.Y = (float) (this.xnagame.vertices[4].Position.Y = y2);
			this.xnagame.vertices[1].Position.X = x2 + (float) w;
			this.xnagame.vertices[1].Position.Y = y2 + 0.0f;
			this.xnagame.vertices[2].Position.X = x2 + (float) w;
			this.xnagame.vertices[2].Position.Y = y2 + (float) h;
			this.xnagame.vertices[3].Position.X = x2 + 0.0f;
			this.xnagame.vertices[3].Position.Y = y2 + (float) h;
			this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
			for (int index = 0; index < 5; ++index)
			{
				this.xnagame.vertices[index].Color = this.cFgColor;
				this.xnagame.vertices[index].TextureCoordinate = Vector2.One;
			}
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.LineStrip, this.xnagame.vertices, 0, 4);
		}
		
		public void gfx_setColorExt(int alphacolor, int blendmode)
		{
			// fgColor keeps the raw argument for gfx_getColor, while cFgColor holds the converted
			// colour used for drawing.
			this.p_blendmode = blendmode;
			this.fgColor = alphacolor;
			uint rgb1 = 0;
			uint color = (uint) alphacolor;
			// Mode 0 forces full alpha, 1 and 17 keep the colour as given, 2 and 18 premultiply by
			// alpha, and 3 inverts RGB at full alpha. Any other mode leaves the colour all zero.
			switch (blendmode)
			{
				case 0:
				rgb1 = color | 4278190080U;
				break;
				case 2:
				case 18:
				// Red and blue are scaled together in one multiply, and green rides with a
				// constant 255 that becomes the alpha. Example: 0x80FF0000 uses scale 129, so red
				// and alpha both become 255 × 129 >> 8 = 128.
				uint alphaScale = (uint) ((int) (color >> 24 & (uint) byte.MaxValue) + 1);
				rgb1 = (uint) ((int) (color & 16711935U) * (int) alphaScale >> 8) & 16711935U | (uint) ((int) (color >> 8 & (uint) byte.MaxValue | 16711680U) * (int) alphaScale & 4278255360L);
				break;
				case 1:
				case 17:
				rgb1 = color;
				break;
				case 3:
				rgb1 = uint.MaxValue - (color & 16777215U);
				break;
			}
			// Swaps bytes 0 and 2 by XOR-ing their difference into both: ARGB 0xFF112233 becomes
			// packed 0xFF332211, which XNA reads as red 0x11.
			this.cFgColor.PackedValue = rgb1 ^ ((rgb1 & (uint) byte.MaxValue) ^ rgb1 >> 16 & (uint) byte.MaxValue) * 65537U;
		}
		
		public void gfx_setColor(int color)
		{
			// ORing in 0xFF000000 forces full alpha under mode 0, so gfx_setColor(0) gives opaque
			// black.
			this.gfx_setColorExt(color | -16777216, 0);
		}
		
		public int gfx_getColor()
		{
			return this.fgColor;
		}
		
		public void gfx_setBackgroundColor(int color)
		{
		}
		
		public void gfx_drawLine(int x0, int y0, int x1, int y1)
		{
			this.xnagame.vertices[0].Position.X = (float) x0;
			this.xnagame.vertices[0].Position.Y = (float) y0;
			this.xnagame.vertices[1].Position.X = (float) x1;
			this.xnagame.vertices[1].Position.Y = (float) y1;
			this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
			for (int index = 0; index < 2; ++index)
			{
				this.xnagame.vertices[index].Color = this.cFgColor;
				this.xnagame.vertices[index].TextureCoordinate = Vector2.One;
			}
			// Draws one segment from the first two scratch vertices as a line list.
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.LineList, this.xnagame.vertices, 0, 1);
		}
		
		public void gfx_drawArc(int x, int y, int width, int height, int angle1, int angle2)
		{
		}
		
		public void gfx_fillArc(int x, int y, int width, int height, int angle1, int angle2)
		{
		}
		
		public void gfx_fillTriangle(int x0, int y0, int x1, int y1, int x2, int y2)
		{
			this.xnagame.vertices[0].Position.X = (float) x0;
			this.xnagame.vertices[0].Position.Y = (float) y0;
			this.xnagame.vertices[1].Position.X = (float) x1;
			this.xnagame.vertices[1].Position.Y = (float) y1;
			this.xnagame.vertices[2].Position.X = (float) x2;
			this.xnagame.vertices[2].Position.Y = (float) y2;
			this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
			for (int index = 0; index < 3; ++index)
			{
				this.xnagame.vertices[index].Color = this.cFgColor;
				this.xnagame.vertices[index].TextureCoordinate = Vector2.One;
			}
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, this.xnagame.vertices, 0, 1);
		}
		
		public void gfx_drawTriangle(int x0, int y0, int x1, int y1, int x2, int y2)
		{
			// Vertex 3 repeats vertex 0, so the three-segment line strip closes the triangle.
			this.xnagame.vertices[0].Position.X = (float) (this.xnagame.vertices[3].Position.X = (float) x0);
			this.xnagame.vertices[0].Position.Y = (float) (this.xnagame.vertices[3].Position.Y = (float) y0);
			this.xnagame.vertices[1].Position.X = (float) x1;
			this.xnagame.vertices[1].Position.Y = (float) y1;
			this.xnagame.vertices[2].Position.X = (float) x2;
			this.xnagame.vertices[2].Position.Y = (float) y2;
			this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
			for (int index = 0; index < 4; ++index)
			{
				this.xnagame.vertices[index].Color = this.cFgColor;
				this.xnagame.vertices[index].TextureCoordinate = Vector2.One;
			}
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.LineStrip, this.xnagame.vertices, 0, 3);
		}

		public void gfx_setRenderTargetImage(int index)
		{
			// The cast needs a slot made by gfx_createMutableImage, since only those hold a
			// RenderTarget2D. The projection is resized to the image so coordinates are image
			// pixels, and the pass is re-applied so the draws that follow use the new projection.
			this.xnagame.graphics.GraphicsDevice.SetRenderTarget((RenderTarget2D) p_allImages[index].tex);
			this.xnagame.basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0.5f, p_allImages[index].tex.Width + 0.5f, (float) p_allImages[index].tex.Height + 0.5f, 0.5f, 0.0f, 1f);
			this.xnagame.basicEffect.CurrentTechnique.Passes[0].Apply();
		}
		
		public void gfx_setRenderTarget_DISPLAY(int index)
		{
			this.xnagame.graphics.GraphicsDevice.SetRenderTarget((RenderTarget2D) null);
			int width = this.xnagame.graphics.PreferredBackBufferWidth;
			int height = this.xnagame.graphics.PreferredBackBufferHeight;
			// Rebuilds the projection from the preferred back-buffer size, undoing the image-sized
			// one.
			this.xnagame.basicEffect.Projection = Matrix.CreateOrthographicOffCenter(0.5f, (float) width + 0.5f, (float) height + 0.5f, 0.5f, 0.0f, 1f);
			
		}
		
		public void gfx_createMutableImage(int index, int w, int h)
		{
			p_allImages[index] = new Image();
			p_allImages[index].tex = new RenderTarget2D(this.xnagame.graphics.GraphicsDevice, w, h);
			p_allImages[index].tex.Name = "Mutable";
			p_allImages[index].width = w;
			p_allImages[index].height = h;
			// The texture rectangle covers the whole render target, so gfx_drawImage and
			// gfx_triangleStrip use all of it.
			p_allImages[index].t1 = Vector2.Zero;
			p_allImages[index].t2 = Vector2.One;
		}
		
		public void gfx_freeMutableImage(int index)
		{
			p_allImages[index].tex.Dispose();
			p_allImages[index].tex = null;
			// After this the slot is null, so gfx_drawImage on it returns at once.
			p_allImages[index] = null;
		}
			
		public void gfx_triangleStrip(int[] coords, int[] colors, int imageindex, int[] texcoords)
		{
			// coords holds x, y pairs, so n pairs give n vertices and n - 2 triangles. At least
			// three pairs are needed.
			int vertexCount = coords.Length >> 1;
			VertexPositionColorTexture[] vertexList = new VertexPositionColorTexture[vertexCount];
			int vertex;
			int i = 0;
			for (vertex = 0; i < vertexCount; i++)
			{
				int x = coords[vertex++];
				int y = coords[vertex++];
				vertexList[i].Position = new Vector3((float) x, (float) y, 0.0f);
			}
			int index;
			if (colors != null)
			{
				for (index = 0; index < vertexCount; index++)
				{
					Color color = new Color();
					uint colorint = 0;
					uint color1 = (uint) colors[index];
					if (texcoords != null)
					{
						// With a texture, mode 18 tints by the premultiplied vertex colour and
						// mode 17 by the raw one. Every other mode uses white, so the texels show
						// unchanged.
						switch (p_blendmode)
						{
							case 18:
								uint alphaScale = (uint) ((int) (color1 >> 24 & (uint) byte.MaxValue) + 1);
								colorint = (uint) ((int) (color1 & 16711935U) * (int) alphaScale >> 8) & 16711935U | (uint) ((int) (color1 >> 8 & (uint) byte.MaxValue | 16711680U) * (int) alphaScale & 4278255360L);
								break;
							case 17:
								colorint = color1;
								break;
							default:
								colorint = uint.MaxValue;
								break;
						}
					}
					else
					{
						// Untextured vertices follow the same mode rules as gfx_setColorExt. A
						// mode not listed leaves the colour all zero.
						uint alphaScale = (uint) ((int) (color1 >> 24 & (uint) byte.MaxValue) + 1);
						switch (p_blendmode)
						{
							case 0:
								colorint = color1 | 4278190080U;
								break;
							case 2:
								colorint = (uint) ((int) (color1 & 16711935U) * (int) alphaScale >> 8) & 16711935U | (uint) ((int) (color1 >> 8 & (uint) byte.MaxValue | 16711680U) * (int) alphaScale & 4278255360L);
								break;
							case 1:
								colorint = color1;
								break;
							case 18:
								colorint = (uint) ((int) (color1 & 16711935U) * (int) alphaScale >> 8) & 16711935U | (uint) ((int) (color1 >> 8 & (uint) byte.MaxValue | 16711680U) * (int) alphaScale & 4278255360L);
								break;
							case 17:
								colorint = color1;
								break;
							case 3:
								colorint = uint.MaxValue - (color1 & 16777215U);
								break;
						}
					}
					// Applies the same red–blue byte swap as gfx_setColorExt.
					color.PackedValue = colorint ^ ((colorint & (uint) byte.MaxValue) ^ colorint >> 16 & (uint) byte.MaxValue) * 65537U;
					vertexList[index].Color = color;
				}
			}
			else
			{
				// Without per-vertex colours, the rule from gfx_drawImage applies: cFgColor when
				// bit 16 of the blend mode is set, else white.
				for (index = 0; index < vertexCount; index++)
				vertexList[index].Color = (p_blendmode & 16) != 0 ? cFgColor : Color.White;
				
			}
			if (imageindex >= 0)
			{
				var img = p_allImages[imageindex];
				this.xnagame.graphics.GraphicsDevice.Textures[0] = img.tex;
				if (texcoords != null)
				{
					float tx0 = img.t1.X;
					float ty0 = img.t1.Y;
					float kx = img.t2.X - tx0;
					float ky = img.t2.Y - ty0;
					int coord = 0;
					for (index = 0; index < vertexCount; index++)
					{
						int u = texcoords[coord++];
						int v = texcoords[coord++];
						// Texture coordinates are 16.16 fixed point across the image's texture
						// rectangle. For example, u = 32768 gives 32768 / 65536 = 0.5, half way
						// from t1.X to t2.X.
						vertexList[index].TextureCoordinate = new Vector2(tx0 + (float) u * 1.52587890625E-05f * kx, ty0 + (float) v * 1.52587890625E-05f * ky);
					}
				}
				else
				{
					// Without texcoords, every vertex samples the texture's top-left corner rather
					// than the image's t1.
					for (index = 0; index < vertexCount; index++)
						vertexList[index].TextureCoordinate = Vector2.Zero;
				}
			}
			else
			{
				// The white texel has a single colour, so any texture coordinate yields the vertex
				// colour.
				this.xnagame.graphics.GraphicsDevice.Textures[0] = (Texture) this.xnagame.tex;
				for (index = 0; index < vertexCount; index++)
					vertexList[index].TextureCoordinate = Vector2.Zero;
			}
			this.xnagame.graphics.GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleStrip, vertexList, 0, vertexCount - 2);
		}
		
		
		
		
		
		
		
		
		
		public void p_loadOptions()
		{
			// Expects a 160-byte block saved as "ropt". If it is missing or another length,
			// defaults are built: all zero except the OPT_ENABLE_MUSIC entry, index 1 and index 3.
			p_options = cyrerio_loadData("ropt");
			if(p_options == null || p_options.Length != 160)
			{
				if(p_options != null)
					p_options = null;
				p_options = new sbyte[160];
				for(int i = 0; i < 160; i++)
					p_options[i] = 0;
				p_options[OPT_ENABLE_MUSIC] = 1;
				debug_text("soundoption index: ");
				p_options[1] = 1;
				debug_text("vibraoption index: " + 1);
				p_options[3] = -1;
				debug_text("options size: " + 160);
			}
			// The phone language is applied whether the options were loaded or rebuilt.
			p_setPhoneLanguage();
		}
		
		public void cyrerio_saveOptions()
		{
			cyrerio_saveData("ropt", p_options);
		}
		
		public void cyrerio_setIntOption(int index, int value)
		{
			// Stores big-endian in four consecutive entries: 0x01020304 becomes 1, 2, 3, 4 at
			// index to index + 3.
			p_options[index] = (sbyte)(value >> 24);
			p_options[index + 1] = (sbyte)(value >> 16 & 0xFF);
			p_options[index + 2] = (sbyte)(value >> 8 & 0xFF);
			p_options[index + 3] = (sbyte)(value & 0xFF);
		}
		
		public int cyrerio_getIntOption(int index)
		{
			// Masking each sbyte with 0xFF stops sign extension, so a stored -1 byte reads back as
			// 255.
			return (p_options[index] & byte.MaxValue) << 24 | (p_options[index + 1] & byte.MaxValue) << 16 | (p_options[index + 2] & byte.MaxValue) << 8 | p_options[index + 3] & byte.MaxValue;
		}
		
		public void p_freeIndexTables()
		{
			p_indexTable1 = null;
			p_indexTable2 = null;
			p_indexTable3 = null;
		}
		
		
		public void p_loadIndexTables()
		{
			// Reads three tables back to back from data file "i": 3124 raw bytes, 2399 big-endian
			// shorts and 395 big-endian ints. The read order must match the file's layout.
			p_data_istream = p_bi_free(p_data_istream) == null ? data_createFileInput("i", 0) : null;
			p_indexTable1 = new sbyte[3124];
			bi_getBytes(p_data_istream, p_indexTable1, 0, 3124);
			p_indexTable2 = new short[2399];
			for (int index = 0; index < 2399; ++index)
			{
				ByteInput bi = p_data_istream;
				// The position is advanced before the bytes are read. If that passes the buffered
				// limit, p_bi_fillbuf_rev refills, and the entry becomes -1 when the bytes cannot
				// be had.
				bi.pos += 2;
				if (bi.pos > bi.limit && !p_bi_fillbuf_rev(bi, 2))
					p_indexTable2[index] = -1;
				else
					p_indexTable2[index] = (short) (bi.buf[bi.pos - 2] << 8 | bi.buf[bi.pos - 1] & 0xFF);
			}
			p_indexTable3 = new int[395];
			for (int index = 0; index < 395; ++index)
			{
				ByteInput bi = p_data_istream;
				bi.pos += 4;
				if (bi.pos > bi.limit && !p_bi_fillbuf_rev(bi, 4))
					p_indexTable3[index] = -1;
				else
					p_indexTable3[index] = bi.buf[bi.pos - 4] << 24 | (bi.buf[bi.pos - 3] & 0xFF) << 16 | (bi.buf[bi.pos - 2] & 0xFF) << 8 | bi.buf[bi.pos - 1] & 0xFF;
			}
			p_data_istream = p_bi_free(p_data_istream);
		}
		
		public void sizeChanged(int w, int h)
		{
			this.dynamic_X_RES = w;
			this.dynamic_Y_RES = h;
			// Setting repaintAll makes p_realPaint reset the clip to the new size on its next
			// pass.
			repaintAll = true;
		}
		
		public void p_realPaint()
		{
			if (this.repaintAll)
				gfx_setClip(0, 0, this.dynamic_X_RES, this.dynamic_Y_RES);
			// A width not below the height counts as the wrong orientation. The whole screen is
			// blanked and a centred message is drawn instead of the game.
			if (this.dynamic_X_RES >= this.dynamic_Y_RES)
			{
				gfx_setColor(0);
				gfx_setClip(0, 0, this.dynamic_X_RES, this.dynamic_Y_RES);
				gfx_fillRect(0, 0, this.dynamic_X_RES, this.dynamic_Y_RES);
				gfx_setColor(16777215);
				if (!this.p_em_selectLanguageActive)
				gfx_drawString(0, this.p_allTexts[2], this.dynamic_X_RES / 2, this.dynamic_Y_RES / 2, 33);
				else
				gfx_drawString(0, "Orientation not supported", this.dynamic_X_RES / 2, this.dynamic_Y_RES / 2, 33);
				// p_inDisabledOrientation makes the pause and the in-game menu request happen once
				// per stay in that orientation. Returning to portrait clears it and calls
				// showNotify.
				if (!this.p_inDisabledOrientation)
				{
					this.p_inDisabledOrientation = true;
					if (this.p_gameDisplay)
						cyrerio_requestIngameMenu();
					sfx_pauseAll();
				}
			}
			else
			{
				if (this.p_inDisabledOrientation)
				{
					this.p_inDisabledOrientation = false;
					showNotify();
				}
				if (this.p_forcedPaint)
				{
					if (this.p_lb_fillScreen)
					{
						CyrerioString loadingText = this.p_allTexts[TEXT_LOADING];
						// The dot count cycles with the counter: 0 gives one dot, 1 gives two, 2
						// gives three, and 3 gives one again.
						for (int index = 0; index < 1 + this.p_loadingBoxCounter % 3; ++index)
						loadingText += ".";
						this.p_loadingBoxCounter++;
						// Width is measured with three dots so the box keeps one size while the
						// dots cycle. The box is a quarter wider than the text and two font
						// heights tall, centred on (150, 250), with a black shadow drawn one pixel
						// left and two down.
						int width = gfx_stringWidth(0, p_allTexts[TEXT_LOADING] + "...");
						int boxWidth = width + (width >> 2);
						int height = gfx_getFontHeight(0);
						int y = 250 - (height >> 1) - height;
						gfx_setColor(0);
						gfx_fillRect(150 - (boxWidth >> 1) - 1, y + 2, boxWidth, height << 1);
						gfx_setColor(7690295);
						gfx_fillRect(150 - (boxWidth >> 1), y, boxWidth, height << 1);
						gfx_setColor(15709851);
						gfx_drawRect(150 - (boxWidth >> 1), y, boxWidth, height << 1);
						gfx_drawString(0, loadingText, 150 - (gfx_stringWidth(0, p_allTexts[TEXT_LOADING] + "...") >> 1), 250, 36);
						// Clearing the flag means each cyrerio_drawLoadingBox request paints the
						// box once.
						this.p_lb_fillScreen = false;
					}
					else
					game_forcedPaint();
				}
				else if (!this.p_gameDisplay)
					menu_paint();
				else
					game_paint();
			}
		}
		
		public void cyrerio_loading(int callerId, int objectId)
		{
			mrp_doTime();
			long elapsed = p_xna_getCurrentMS() - this.p_lastloadtime;
			// Returns if the last handled call was under 50 ms ago. A negative gap, from a clock
			// that went back, is handled anyway.
			if (elapsed >= 0L && elapsed < 50L)
				return;
			if (!mainTextLoaded)
				return;
			cyrerio_setSoftkeyText1(" ");
			cyrerio_setSoftkeyText2(" ");

			// The game callback runs only after the main groups are loaded, but the repaint flag
			// and timestamp are set either way.
			if(p_mainGroupsLoaded)
				game_loadingCallback(callerId, objectId);
			
			this.repaintAll = true;
			this.p_lastloadtime = p_xna_getCurrentMS();
		}
		
		public void cyrerio_drawLoadingBox()
		{
			// p_realPaint reads this flag only in its forced-paint branch and clears it after
			// drawing one box.
			this.p_lb_fillScreen = true;
			cyrerio_forcePaintNow();
		}
		
		public void hideNotify()
		{
			if (this.p_em_introMode && !this.p_em_confirming && !this.p_initializingState)
				mrp_keyPressed(this.p_indexTable2[8] - 10);
			this.repaintAll = true;
			sfx_pauseAll();
			if (this.p_gameDisplay && !this.p_initializingState)
				cyrerio_requestIngameMenu();
		}

		public void showNotify()
		{
			sfx_unpauseAll();
			if (!this.p_initializingState)
				game_showNotify();
			cyrerio_resetKeys();
			this.repaintAll = true;
			// Called from Game1.Activated and on return to portrait. Setting both repaint flags
			// makes Game1.Draw paint the next frame in full.
			this.repaintScreen = true;
			sfx_unpauseAll();
			if (this.p_em_introMode && !this.p_em_confirming && !this.p_initializingState)
				mrp_keyPressed(this.p_indexTable2[8] - 10);
		}
		
		public bool cyrerio_isPointerOnSoftkey1()
		{
			// Tests the last touch's release point against the bottom strip, one font-3 height
			// tall, right of centre. With height 20 this needs y above 479 and x above 190.
			return this.p_touchdata[this.p_mt_last].upy > 499 - gfx_getFontHeight(3) && this.p_touchdata[this.p_mt_last].upx > 150 + (gfx_getFontHeight(3) << 1);
		}
		
		
		public bool cyrerio_isPointerOnSoftkey2()
		{
			// Tests the same bottom strip on the left. With height 20 this needs x below 110, so
			// the band from 110 to 190 hits neither softkey.
			return this.p_touchdata[this.p_mt_last].upy > 499 - gfx_getFontHeight(3) && this.p_touchdata[this.p_mt_last].upx < 150 - (gfx_getFontHeight(3) << 1);
		}
		
		/**
		  * Assumes temporary position on stream is updated prior to call.
		  */
		public bool p_bi_fillbuf_fwd(ByteInput bi, int bytes)
		{
			// Returns whether the requested bytes from pos fit within the limit after fillbuf.
			bi.fillbuf(bytes);
			return bi.pos + bytes <= bi.limit;
		}
		
		/**
		  * Assumes temporary position on stream is updated prior to call.
		  */
		public bool p_bi_fillbuf_rev(ByteInput bi, int bytes)
		{
			// Steps back over the bytes already counted, refills, and on success moves forward
			// again. On failure, pos stays stepped back.
			bi.pos -= bytes;
			bi.fillbuf(bytes);
			if (bi.pos + bytes <= bi.limit)
			{
				bi.pos += bytes;
				return true;
			}
			return false;
		}
	}
}
