Shader "Rash/Pedestrian Transition"
