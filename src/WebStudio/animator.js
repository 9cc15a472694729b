// Timeline of the offline animator: a PNG file dropped on #frames while the external drop toggle is
// on becomes a frame thumbnail there.
(() => {
    const frames = document.getElementById('frames');
    const toggle = document.getElementById('externalFrameDropToggle');
    const allowed = event => toggle.checked && event.dataTransfer?.types?.includes('Files');
    frames.addEventListener('dragover', event => { if (allowed(event)) event.preventDefault(); });
    frames.addEventListener('drop', event => {
        if (!allowed(event)) return;
        event.preventDefault();
        for (const file of event.dataTransfer.files) {
            if (file.type !== 'image/png') continue;
            const thumbnail = document.createElement('img');
            thumbnail.src = URL.createObjectURL(file);
            thumbnail.alt = file.name;
            frames.appendChild(thumbnail);
        }
    });
})();
