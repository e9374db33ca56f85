Shader "Rash/HD Rider"
