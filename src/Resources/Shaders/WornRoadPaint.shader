Shader "Rash/Worn Road Paint"
