#version 300 es
precision mediump float;

in vec2 vUV;

uniform sampler2D fontTexture;

out vec4 fragColor;

void main()
{
    fragColor = texture(fontTexture, vUV);
}
