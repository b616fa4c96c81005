using System;
using System.Collections.Generic;
using System.Numerics;
using Silk.NET.OpenGLES;
using SkiaSharp;

namespace Solsarel.M50.Desktop.OpenGl;

/// <summary>
/// A GL texture holding the gizmo's axis letters drawn side by side in one colour on a transparent
/// background, with each letter's UV rectangle (V runs downward, row 0 of the bitmap is V = 0).
/// </summary>
public class FontAtlas : IDisposable
{
	private const string Characters = "XYZ";
	private const float FontSize = 64f;
	private const int Padding = 4;

	private readonly GL _gl;

	public uint TextureId { get; private set; }
	public Dictionary<char, (Vector2 UvMin, Vector2 UvMax)> CharacterUVs { get; } = new();

	public unsafe FontAtlas(GL gl, SKColor textColor)
	{
		_gl = gl;

		using var font = new SKFont(SKTypeface.Default, FontSize);
		using var paint = new SKPaint { Color = textColor, IsAntialias = true };
		font.GetFontMetrics(out var metrics);
		int cellHeight = (int)MathF.Ceiling(metrics.Descent - metrics.Ascent) + 2 * Padding;
		var cellWidths = new int[Characters.Length];
		for (int i = 0; i < Characters.Length; i++)
		{
			cellWidths[i] = (int)MathF.Ceiling(font.MeasureText(Characters[i].ToString())) + 2 * Padding;
		}
		int width = 0;
		foreach (var w in cellWidths) width += w;

		using var bitmap = new SKBitmap(new SKImageInfo(width, cellHeight, SKColorType.Rgba8888, SKAlphaType.Unpremul));
		using (var canvas = new SKCanvas(bitmap))
		{
			canvas.Clear(SKColors.Transparent);
			int x = 0;
			for (int i = 0; i < Characters.Length; i++)
			{
				canvas.DrawText(Characters[i].ToString(), x + Padding, Padding - metrics.Ascent, SKTextAlign.Left, font, paint);
				CharacterUVs[Characters[i]] = (new Vector2((float)x / width, 0f), new Vector2((float)(x + cellWidths[i]) / width, 1f));
				x += cellWidths[i];
			}
		}

		TextureId = _gl.GenTexture();
		_gl.BindTexture(TextureTarget.Texture2D, TextureId);
		_gl.TexImage2D(TextureTarget.Texture2D, 0, InternalFormat.Rgba, (uint)width, (uint)cellHeight, 0, PixelFormat.Rgba, PixelType.UnsignedByte, (void*)bitmap.GetPixels());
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
