Shader "Remaster/KickstandBrand/EventFlag"
