Shader "Rash/MirrorRider"
