Shader "Rash/Atmospheric Sprite"
