harbor 360p segment 1
