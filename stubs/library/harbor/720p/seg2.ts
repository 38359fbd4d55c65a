harbor 720p segment 2
