shader_type spatial;
render_mode unshaded;
