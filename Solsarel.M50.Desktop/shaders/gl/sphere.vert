#version 330 core

layout(location = 0) in vec3 aPosition;
layout(location = 1) in vec3 aNormal;

uniform mat4 mvp;
uniform mat4 world;

out vec3 vNormal;

void main()
{
    vNormal = mat3(world) * aNormal;
    gl_Position = mvp * vec4(aPosition, 1.0);
}
