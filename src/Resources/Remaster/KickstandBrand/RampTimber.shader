Shader "Remaster/KickstandBrand/RampTimber"
