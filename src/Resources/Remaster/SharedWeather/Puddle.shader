Shader "Remaster/SharedWeather/Puddle"
