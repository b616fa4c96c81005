#version 330 core

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec2 aUV;

uniform mat4 uModel;
uniform mat4 uView;
uniform mat4 uProjection;
uniform vec2 uvOffset;
uniform vec2 uvScale;

out vec2 vUV;

void main()
{
    vUV = uvOffset + aUV * uvScale;
    gl_Position = uProjection * uView * uModel * vec4(aPosition, 1.0);
}
