Shader "Rash/Bike Debris"
