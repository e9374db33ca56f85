Shader "Rash/Bike Blob Shadow"
