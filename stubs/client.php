<?php
// Stand-in for the PHP application that SoapClient drives (not the real application).
// rows.txt beside it stands in for the table of pending rows that the real one reads.
$route = $argv[1] ?? '';
$prefix = 'index/index/index/id/';
if ($route === 'index/index/write') {
    $ids = file(__DIR__ . '/rows.txt', FILE_IGNORE_NEW_LINES | FILE_SKIP_EMPTY_LINES);
    file_put_contents(__DIR__ . '/data.txt', implode("\n", $ids));
    echo 'Wrote ' . count($ids) . " ids to data.txt\n";
} elseif (strpos($route, $prefix) === 0) {
    echo 'Handled id ' . substr($route, strlen($prefix)) . "\n";
} else {
    fwrite(STDERR, "Unknown route: $route\n");
    exit(1);
}
