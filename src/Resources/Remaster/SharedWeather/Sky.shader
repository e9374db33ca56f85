Shader "Remaster/SharedWeather/Sky"
