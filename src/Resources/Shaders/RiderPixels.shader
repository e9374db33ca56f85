Shader "Rash/RiderPixels"
