#version 300 es

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;

uniform mat4 mvp;

out vec3 vNormal;

void main()
{
    vNormal = aNormal;
    gl_Position = mvp * vec4(aPosition, 1.0);
}
