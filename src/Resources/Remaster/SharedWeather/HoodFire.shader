Shader "Remaster/SharedWeather/HoodFire"
