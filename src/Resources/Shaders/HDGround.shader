Shader "Rash/HD Ground"
