Shader "Remaster/HDFilms/RashHdFilm"
