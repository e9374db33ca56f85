Shader "Remaster/WreckProof/Cutout"
