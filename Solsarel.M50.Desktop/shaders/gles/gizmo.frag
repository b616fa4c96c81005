#version 300 es
precision mediump float;

in vec3 vColor;

uniform bool uUseUniformColor;
uniform vec3 uColor;

out vec4 fragColor;

void main()
{
    fragColor = vec4(uUseUniformColor ? uColor : vColor, 1.0);
}
