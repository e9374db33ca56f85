Shader "Rash/Layered Backdrop"
