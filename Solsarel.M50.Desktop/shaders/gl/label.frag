#version 330 core

in vec2 vUV;

uniform sampler2D fontTexture;

out vec4 fragColor;

void main()
{
    fragColor = texture(fontTexture, vUV);
}
