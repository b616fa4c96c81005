using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.OpenGLES;
using SkiaSharp;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// A GL texture holding the gizmo's axis letters drawn side by side in one colour on a transparent
/// background, with each letter's UV rectangle (V runs downward, row 0 of the bitmap is V = 0).
/// Each cell is cut close around its capital letter, so the letter fills the label quad; the
/// bitmap is square, so a rectangle's UV width over UV height is the letter's own aspect, which
/// GlGizmo sizes the quads by.
/// </summary>
public class FontAtlas : IDisposable
{
	private const string Characters = "XYZ";
	private const float FontSize = 32f;
	private const int Padding = 2;

	private readonly GL _gl;

	public uint TextureId { get; private set; }
	public Dictionary<char, (Vector2 UvMin, Vector2 UvMax)> CharacterUVs { get; } = new();

	public unsafe FontAtlas(GL gl, SKColor textColor)
	{
		_gl = gl;

		using var font = new SKFont(SKTypeface.Default, FontSize);
		using var paint = new SKPaint { Color = textColor, IsAntialias = true };
		var bounds = new SKRect[Characters.Length];
		float top = 0f;
		var cellWidths = new int[Characters.Length];
		for (int i = 0; i < Characters.Length; i++)
		{
			font.MeasureText(Characters[i].ToString(), out bounds[i]);
			top = MathF.Min(top, bounds[i].Top);
			cellWidths[i] = (int)MathF.Ceiling(bounds[i].Width) + 2 * Padding;
		}
		// The capitals sit on the baseline, so the cell spans from the highest top to the baseline.
		int cellHeight = (int)MathF.Ceiling(-top) + 2 * Padding;
		int width = 0;
		foreach (var w in cellWidths) width += w;
		int size = Math.Max(width, cellHeight);

		using var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul));
		using (var canvas = new SKCanvas(bitmap))
		{
			canvas.Clear(SKColors.Transparent);
			int x = 0;
			for (int i = 0; i < Characters.Length; i++)
			{
				canvas.DrawText(Characters[i].ToString(), x + Padding - bounds[i].Left, Padding - top, SKTextAlign.Left, font, paint);
				CharacterUVs[Characters[i]] = (new Vector2((float)x / size, 0f), new Vector2((float)(x + cellWidths[i]) / size, (float)cellHeight / size));
				x += cellWidths[i];
			}
		}

		TextureId = _gl.GenTexture();
		_gl.BindTexture(TextureTarget.Texture2D, TextureId);
		_gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)size, (uint)size, 0, PixelFormat.Rgba, PixelType.UnsignedByte, (void*)bitmap.GetPixels());
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)GLEnum.Linear);
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)GLEnum.Linear);
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)GLEnum.ClampToEdge);
		_gl.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)GLEnum.ClampToEdge);
		_gl.BindTexture(TextureTarget.Texture2D, 0);
	}

	public void Dispose()
	{
		if (TextureId != 0)
		{
			_gl.DeleteTexture(TextureId);
			TextureId = 0;
		}
	}
}
