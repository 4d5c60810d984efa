// Stand-in for the host framework Velranex.Core: browser helpers called through IJSRuntime.
window.velranexCore = {
    // Saves the bytes of a DotNetStreamReference as a file.
    downloadFile: async (streamReference, fileName, contentType) => {
        const blob = new Blob([await streamReference.arrayBuffer()], { type: contentType });
        const url = URL.createObjectURL(blob);
        const link = document.createElement('a');
        link.href = url;
        link.download = fileName ?? '';
        document.body.appendChild(link);
        link.click();
        link.remove();
        URL.revokeObjectURL(url);
    }
};
