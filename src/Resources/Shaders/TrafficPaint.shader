Shader "Rash/Traffic Paint"
