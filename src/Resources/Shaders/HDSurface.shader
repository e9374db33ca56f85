Shader "Rash/HD Surface"
