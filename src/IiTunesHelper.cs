using System;
using System.Collections.Generic;

namespace ValriDex
{
    /// <summary>
    /// A source of the music library: the iTunes application (iTunesHelper) or its XML file
    /// (iTunesXmlReader).
    /// </summary>
    interface IiTunesHelper
    {
        string GetItunesVersion();
        List<string> GetPlaylists();
        List<string> GetArtists();
        List<string> GetGenres();
        List<PlaylistFileInfo> GetPlaylistFiles(string playlistName);
        List<PlaylistFileInfo> GetArtistFiles(string artistName);
        List<PlaylistFileInfo> GetGenreFiles(string genre);
        void AddSongToLibrary(String fileLocation, List<String> playlists);
        void UpdatePlayedSkippedCounts(List<UpdatePlayCount> newplaycounts);
        byte[] GetArtwork(int trackID, string persistentId);
    }
}
