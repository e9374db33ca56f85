Shader "Rash/OriginalBackdrop"
