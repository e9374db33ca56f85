Shader "Rash/HD Smoke"
