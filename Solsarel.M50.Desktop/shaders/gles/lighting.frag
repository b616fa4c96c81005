#version 300 es
precision mediump float;

in vec3 vNormal;

out vec4 fragColor;

void main()
{
    vec3 lightDirection = normalize(vec3(0.4, 0.6, 0.7));
    float diffuse = max(dot(normalize(vNormal), lightDirection), 0.0);
    fragColor = vec4(vec3(0.7) * (0.35 + 0.65 * diffuse), 1.0);
}
