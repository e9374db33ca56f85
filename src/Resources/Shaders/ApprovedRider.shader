Shader "Rash/Approved Rider"
