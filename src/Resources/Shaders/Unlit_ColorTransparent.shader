Placeholder for the shader asset Unlit_ColorTransparent (no renderer here).
