Shader "Rash/Wreck Scorch"
